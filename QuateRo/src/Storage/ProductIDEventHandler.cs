/*
 * Signature of handlers for events that pass a ProductIDEventArgs.
 */
namespace QuateRo.Storage
{
    public delegate void ProductIDEventHandler(object sender, ProductIDEventArgs e);
}
