/*
 * Event arguments carrying the one ProductID an event concerns, set at construction.
 */
using System;
using QuateRo.Store;

namespace QuateRo.Storage
{
    public class ProductIDEventArgs : EventArgs
    {
        public ProductID ProductID { get; private set; }

        public ProductIDEventArgs(ProductID productId)
        {
            ProductID = productId;
        }
    }
}
