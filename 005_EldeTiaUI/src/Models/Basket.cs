/*
 * Defines the shapes that XmlSerializer maps to and from a basket XML document. A Basket element
 * carries Id and Title attributes and holds its entries as repeated Item elements, each with
 * Category, FileName and Comment attributes. Also defines Category, which derives a display title
 * and an MD5 hash from a category name.
 */
using EldeTia.Core.Utils;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace EldeTia.UI.Models
{
    [XmlRoot(ElementName = "Basket")]
    public class Basket
    {
        [XmlAttribute(AttributeName = "Id")]
        public string Id { get; set; }

        [XmlAttribute(AttributeName = "Title")]
        public string Title { get; set; }

        /// <summary>
        /// XmlElement on a list writes each entry as an Item directly under Basket, with no wrapper
        /// element. The field is pre-initialised so deserialization can append to it.
        /// </summary>
        [XmlElement(ElementName = "Item")]
        public List<BasketItem> Items = new List<BasketItem>();
    }

    public sealed class BasketItem
    {
        [XmlAttribute(AttributeName = "Category")]
        public string Category { get; set; }

        [XmlAttribute(AttributeName = "FileName")]
        public string FileName { get; set; }

        [XmlAttribute(AttributeName = "Comment")]
        public string Comment { get; set; }

        /// <summary>
        /// XmlSerializer uses this parameterless constructor, so Comment stays an empty string
        /// rather than null when the attribute is absent.
        /// </summary>
        public BasketItem()
        {
            this.Comment = string.Empty;
        }

        /// <summary>
        /// Two items are equal when Category and FileName match; Comment is ignored. Items that
        /// differ only in their comment therefore count as duplicates.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            if (!(obj is BasketItem rhs))
            {
                return false;
            }
            return new EqualsBuilder()
                .Append(this.Category, rhs.Category)
                .Append(this.FileName, rhs.FileName)
                .IsEquals();
        }

        /// <summary>
        /// Hashes the same two fields that Equals compares, keeping equal items in the same hash
        /// bucket.
        /// </summary>
        public override int GetHashCode()
        {
            return new HashCodeBuilder().Append(this.Category).Append(this.FileName).ToHashCode();
        }
    }
}

namespace EldeTia.UI.Models
{
    public class Category
    {
        public string CategoryName { get; }
        public string CategoryTitle { get; }
        public string CategoryHash { get; }

        /// <summary>
        /// ToTitleCase uses the current UI culture, so the title can vary by culture: "stored
        /// procedures" becomes "Stored Procedures", while an all-capitals word such as "SQL" is
        /// left as is. A null name makes ToTitleCase throw.
        /// </summary>
        public Category(string categoryName)
        {
            this.CategoryName = categoryName;
            System.Globalization.TextInfo textInfo = System.Globalization.CultureInfo.CurrentUICulture.TextInfo;
            this.CategoryTitle = textInfo.ToTitleCase(categoryName);
            this.CategoryHash = EldeTia.Core.Utils.EncryptUtils.CalculateMD5Hash(categoryName);
        }

        /// <summary>
        /// Equality and hashing rest only on the raw CategoryName, compared ordinally and
        /// case-sensitively. The derived title and hash play no part.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            if (!(obj is Category))
            {
                return false;
            }
            Category sos = obj as Category;
            return this.CategoryName.Equals(sos.CategoryName);
        }

        public override int GetHashCode()
        {
            return this.CategoryName.GetHashCode();
        }
    }
}
