/*
 * Catel model for one node of a category tree. Each node holds a name, a description, a Type,
 * expand and selection flags, a link up to its parent and an observable list of children.
 * Properties are stored through Catel's registered PropertyData, so setting them raises change
 * notifications for bound views. The constructors create an empty child list but do not add the
 * new node to its parent's SubCategories. Whoever builds the tree must do that so the parent and
 * child links agree.
 */
using System;
using Catel.Data;
using System.Collections.ObjectModel;

namespace EldeTia.UI.Models;

public class SettingsCategory : ModelBase
{
    public static readonly PropertyData ModelTypeProperty = RegisterProperty(nameof(ModelType), typeof(Type));

    public Type ModelType
    {
        get { return GetValue<Type>(ModelTypeProperty); }
        set { SetValue(ModelTypeProperty, value); }
    }

    public static readonly PropertyData IsExpandedProperty = RegisterProperty(nameof(IsExpanded), typeof(bool));

    public bool IsExpanded
    {
        get { return GetValue<bool>(IsExpandedProperty); }
        set { SetValue(IsExpandedProperty, value); }
    }

    public static readonly PropertyData IsSelectedProperty = RegisterProperty(nameof(IsSelected), typeof(bool));

    public bool IsSelected
    {
        get { return GetValue<bool>(IsSelectedProperty); }
        set { SetValue(IsSelectedProperty, value); }
    }

    public static readonly PropertyData CategoryNameProperty = RegisterProperty(nameof(CategoryName), typeof(string));

    public string CategoryName
    {
        get { return GetValue<string>(CategoryNameProperty); }
        set { SetValue(CategoryNameProperty, value); }
    }

    public static readonly PropertyData CategoryDescProperty = RegisterProperty(nameof(CategoryDesc), typeof(string));

    public string CategoryDesc
    {
        get { return GetValue<string>(CategoryDescProperty); }
        set { SetValue(CategoryDescProperty, value); }
    }
    
    /// <summary>
    /// Null for a root node; the one-argument constructor leaves it null.
    /// </summary>
    public static readonly PropertyData ParentCategoryProperty = RegisterProperty(nameof(ParentCategory), typeof(SettingsCategory));

    public SettingsCategory ParentCategory
    {
        get { return GetValue<SettingsCategory>(ParentCategoryProperty); }
        set { SetValue(ParentCategoryProperty, value); }
    }
    public static readonly PropertyData SubCategoriesProperty = RegisterProperty(nameof(SubCategories), typeof(ObservableCollection<SettingsCategory>));

    public ObservableCollection<SettingsCategory> SubCategories
    {
        get { return GetValue<ObservableCollection<SettingsCategory>>(SubCategoriesProperty); }
        set { SetValue(SubCategoriesProperty, value); }
    }

    public SettingsCategory(string categoryName)
        : this(categoryName, null)
    {
    }

    /// <summary>
    /// Always creates a fresh, empty child list, so SubCategories is non-null unless a caller later
    /// assigns null.
    /// </summary>
    public SettingsCategory(string categoryName, SettingsCategory parentCategory)
    {
        SubCategories = new ObservableCollection<SettingsCategory>();
        CategoryName = categoryName;
        ParentCategory = parentCategory;
    }

    /// <summary>
    /// Gives a readable label: a name of "Fonts" yields "Category: Fonts", and a null name yields
    /// "Category: ".
    /// </summary>
    public override string ToString()
    {
        return "Category: " + CategoryName;
    }
}
