/*
 * Maps a Basket XML element: Id and Title come from attributes, and each repeated Item child
 * element becomes one BasketItem in Items.
 */
using System.Xml.Serialization;
using System.Collections.Generic;

namespace EldeTia.Client.Contracts.Models;

[XmlRoot(ElementName = "Basket")]
public class Basket
{
    [XmlAttribute(AttributeName = "Id")]
    public string Id { get; set; } = string.Empty;

    [XmlAttribute(AttributeName = "Title")]
    public string Title { get; set; } = string.Empty;

    [XmlElement(ElementName = "Item")]
    public List<BasketItem> Items { get; set; } = new List<BasketItem>();
}
