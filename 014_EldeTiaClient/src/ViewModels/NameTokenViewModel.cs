/*
 * Holds one editable part of a name split into ordered parts: the original text, the separator
 * that joined it, its one-based position among the total parts and an optional column. Setting
 * NewValue notifies listeners of both NewValue and IsChanged, and RevertCommand restores the
 * original through that same setter, so a revert reaches subscribers like any edit.
 */
using System;
using System.Reactive;

using ReactiveUI;

using EldeTia.Client.Contracts.Models;

namespace EldeTia.Client.ViewModels
{
    /// <summary>
    /// View model for one part of a name split into ordered parts.
    /// Holds the old and new value of that part.
    /// </summary>
    public class NameTokenViewModel : ReactiveObject
    {
        string _newValue;

        public string OldValue { get; }
        public char Separator { get; }
        public int Position { get; }
        public int Total { get; }
        public string? Column { get; }

        /// <summary>
        /// With no column the label is positional, e.g. position 2 of total 3 gives "Part 2 of 3".
        /// </summary>
        public string Label => !string.IsNullOrEmpty(Column)
            ? Column
            : $"Part {Position} of {Total}";

        public string NewValue
        {
            get => _newValue;
            set
            {
                // An ordinally equal value returns early, so no IsChanged notification is raised.
                if (string.Equals(_newValue, value, StringComparison.Ordinal))
                    return;
                this.RaiseAndSetIfChanged(ref _newValue, value);
                this.RaisePropertyChanged(nameof(IsChanged));
            }
        }

        public bool IsChanged => !string.Equals(_newValue, OldValue, StringComparison.Ordinal);

        public ReactiveCommand<Unit, Unit> RevertCommand { get; }

        public NameTokenViewModel(string oldValue, char separator, int position, int total, string? column = null)
        {
            OldValue = oldValue;
            Separator = separator;
            Position = position;
            Total = total;
            Column = column;
            // Starting equal to OldValue keeps IsChanged false until the part is edited.
            _newValue = oldValue;
            RevertCommand = ReactiveCommand.Create(() => { NewValue = OldValue; });
        }
    }
}
