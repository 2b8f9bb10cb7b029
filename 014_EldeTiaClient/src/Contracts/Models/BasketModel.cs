/*
 * Bindable basket model: Id and Title raise change notifications through ReactiveUI, while
 * BasketCollection is an observable list of BasketItem that Contains searches by category and file
 * name.
 */
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Linq;

namespace EldeTia.Client.Contracts.Models;

public class BasketModel : ReactiveObject
{
    private string _id = string.Empty;
    public string Id
    {
        get => _id;
        set => this.RaiseAndSetIfChanged(ref _id, value);
    }

    private string _title = string.Empty;
    public string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    public ObservableCollection<BasketItem> BasketCollection = new();

    public bool Contains(string category, string filename)
    {
        // Blank or whitespace arguments return false without searching. Otherwise both fields are
        // matched ignoring case, so "Docs"/"a.txt" finds an item stored as "docs"/"A.TXT".
        if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(filename))
        {
            return false;
        }

        return BasketCollection.Any(b =>
            b.Category.Equals(category, System.StringComparison.OrdinalIgnoreCase) &&
            b.FileName.Equals(filename, System.StringComparison.OrdinalIgnoreCase));
    }
}
