/*
 * Holds a product's ID, a private copy of its license key and optional extra keys, and converts
 * them to and from XML. Parse reads a Product-style element and returns null on any failure
 * instead of throwing. Both constructors validate the ID and key, then store copies so later
 * changes to the caller's array or dictionary do not reach this object. Serialize writes the ID
 * and the Base64 key back out as XML.
 */
#define TRACE
using QuateRo.Store;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using System.Xml.Linq;

namespace QuateRo
{
    /// <summary>
    /// Represents a product that the QuateRo has
    /// retrieved the license key for.
    /// </summary>
    public class LicensedProductInfo
    {
        /// <summary>
        /// The constructor's own copy of the key bytes; LicenseKey is a read-only view over this
        /// same array, and Serialize encodes it.
        /// </summary>
        private byte[] licenseKey;

        /// <summary>
        /// The ProductID of this product 
        /// </summary>
        public ProductID ProductID { get; private set; }
        /// <summary>
        /// The LicenseKey to the product
        /// </summary>
        public ReadOnlyCollection<byte> LicenseKey { get; private set; }
        /// <summary>
        /// Dictionary of type => key-value pairs
        /// </summary>
        public Dictionary<string, string> ExtraKeys { get; private set; }
        /// <summary>
        /// Indicates whether this License has any special keys
        /// to it (usually for third party applications that uses BeamTransfer)
        /// </summary>
        public bool HasKeys { get; internal set; }

        public LicensedProductInfo(
            ProductID productId,
            byte[] licenseKey,
            Dictionary<string, string> extraKeys)
        {
            // The ID must report itself valid, the key must be non-null, and extraKeys must pass
            // the CollectionHelpers.IsEmpty check, otherwise construction throws.
            if (!productId.IsValid)
                throw new ArgumentException();
            if (licenseKey == null)
                throw new ArgumentNullException("licenseKey");
            if (CollectionHelpers.IsEmpty(extraKeys))
                throw new ArgumentNullException("extraKeys");

            ProductID = productId;

            // Cloning copies the bytes, so a caller that reuses or clears its array afterwards
            // leaves the stored key unchanged.
            this.licenseKey = (byte[])licenseKey.Clone();
            LicenseKey = new ReadOnlyCollection<byte>(this.licenseKey);
            // A non-null extraKeys is copied into a new dictionary and marks HasKeys true.
            if (extraKeys != null)
            {
                ExtraKeys = new Dictionary<string, string>(extraKeys);
                HasKeys = true;
            }
            else
            {
                ExtraKeys = new Dictionary<string, string>();
                HasKeys = false;
            }

        }
        public LicensedProductInfo(ProductID productId, byte[] licenseKey)
        {
            if (!productId.IsValid)
                throw new ArgumentException();

            if (licenseKey == null)
                throw new ArgumentNullException("licenseKey");

            ProductID = productId;

            this.licenseKey = (byte[])licenseKey.Clone();
            LicenseKey = new ReadOnlyCollection<byte>(this.licenseKey);
            ExtraKeys = new Dictionary<string, string>();
            HasKeys = false;
        }

        /// <summary>
        /// A missing id attribute or EncKey element, invalid Base64, an invalid ID rejected by a
        /// constructor, or a repeated Key type (Dictionary.Add throws) are all logged and turned
        /// into a null result.
        /// </summary>
        public static LicensedProductInfo Parse(XElement elem)
        {
            ProductID productId;
            try
            {
                productId = ProductID.Parse(elem.Attribute("id").Value);
            }
            catch
            {
                Trace.Error(Trace.Profile, "Error parsing product id from licensed product info ");
                return null;
            }
            try
            {
                byte[] encKey = Convert.FromBase64String(elem.Element("EncKey").Value);
                // Key children of every ExtraKeys element are merged into one dictionary, keyed by
                // their type attribute.
                if (!CollectionHelpers.IsEmpty(elem.Elements("ExtraKeys")))
                {
                    var extraKeys = elem.Elements("ExtraKeys").Elements("Key");
                    Dictionary<string, string> keys = new Dictionary<string, string>();
                    foreach (var item in extraKeys)
                    {
                        keys.Add(item.Attribute("type").Value, item.Value);
                    }

                    return new LicensedProductInfo(productId, encKey, keys); 
                }
                return new LicensedProductInfo(productId, encKey);
            }
            catch
            {
                Trace.Error(Trace.Profile, "Failed parsing licensed product info, product id: " + productId.Value);
                return null;
            }
        }

        /// <summary>
        /// Writes a Product element with an id attribute and an EncKey child holding the key as
        /// Base64, matching what Parse reads.
        /// </summary>
        internal void Serialize(XmlTextWriter writer)
        {
            writer.WriteStartElement("Product");
            writer.WriteAttributeString("id", ProductID.ToString());
            writer.WriteElementString("EncKey", Convert.ToBase64String(licenseKey));
            writer.WriteEndElement();
        }
    }
}
