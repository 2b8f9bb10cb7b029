/*
 * Constant company and product names, plus a separate LegacyProduct name.
 */
namespace EldeTia.Common;

public static class ProductInfo
{
    public const string Company = "Northwind Systems";
    public const string Product = "EldeTiaV3";
    public const string LegacyProduct = "EldeTia";
}
