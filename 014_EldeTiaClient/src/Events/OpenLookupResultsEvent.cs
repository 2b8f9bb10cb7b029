/*
 * Message pairing a title with a mutable List of SqlComponent; the list is held by reference, so
 * later changes to it show through.
 */
using EldeTia.Repository.Model;
using System.Collections.Generic;

namespace EldeTia.Client.Events;

public class OpenLookupResultsEvent
{
    public string Title { get; }
    public List<SqlComponent> Components { get; }
    
    public OpenLookupResultsEvent(string title, List<SqlComponent> components)
    {
        Title = title;
        Components = components;
    }
}
