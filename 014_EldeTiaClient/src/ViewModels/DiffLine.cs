/*
 * Represents one line in a side-by-side diff as a reactive row, with its text, change kind,
 * DiffPlex sub-pieces and selection and edit flags. The ChangeType setter recomputes HasChange and
 * ShowCopyButton. It also raises change notices for the five Is* flags. Those flags are computed
 * from ChangeType and have no setters, so bindings to them refresh only through that setter.
 * ShowCopyButton is kept equal to HasChange && CanCopyToTarget by both setters, so ChangeType and
 * CanCopyToTarget can be set in either order.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class DiffLine : ReactiveObject
{
    /// <summary>
    /// LineNumber, Index and ParentViewModel are plain auto-properties that raise no change notice,
    /// so a binding sees only the value it first reads.
    /// </summary>
    public int? LineNumber { get; set; } // null for imaginary lines
    
    private string _text = string.Empty;
    public string Text
    {
        get => _text;
        set => this.RaiseAndSetIfChanged(ref _text, value);
    }
    
    private ChangeType _changeType;
    public ChangeType ChangeType
    {
        get => _changeType;
        set
        {
            this.RaiseAndSetIfChanged(ref _changeType, value);
            
            // Update related properties
            HasChange = value == ChangeType.Modified || value == ChangeType.Deleted || value == ChangeType.Inserted;
            // This reads the HasChange value assigned just above, so the order matters: going from
            // Unchanged to Inserted with CanCopyToTarget true gives true only because HasChange
            // was updated first.
            ShowCopyButton = HasChange && CanCopyToTarget;
            
            // Raise property changed for bindings
            this.RaisePropertyChanged(nameof(IsUnchanged));
            this.RaisePropertyChanged(nameof(IsInserted));
            this.RaisePropertyChanged(nameof(IsDeleted));
            this.RaisePropertyChanged(nameof(IsModified));
            this.RaisePropertyChanged(nameof(IsImaginary));
        }
    }

    
    /// <summary>
    /// The setter compares the list reference, so adding to or removing from the current list
    /// raises no notice; a new list must be assigned.
    /// </summary>
    private List<DiffPiece>? _subPieces;
    public List<DiffPiece>? SubPieces
    {
        get => _subPieces;
        set => this.RaiseAndSetIfChanged(ref _subPieces, value);
    }

    public int Index { get; set; }

    
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }

    
    private bool _hasChange;
    public bool HasChange
    {
        get => _hasChange;
        // True for Modified, Deleted and Inserted; false for Unchanged and Imaginary.
        private set => this.RaiseAndSetIfChanged(ref _hasChange, value);
    }

    private bool _canCopyToTarget;
    public bool CanCopyToTarget
    {
        get => _canCopyToTarget;
        set
        {
            this.RaiseAndSetIfChanged(ref _canCopyToTarget, value);
            // Uses HasChange as it stands, which stays false until ChangeType is set to a changed
            // kind.
            ShowCopyButton = HasChange && value;
        }
    }

    
    private bool _showCopyButton;
    public bool ShowCopyButton
    {
        get => _showCopyButton;
        private set => this.RaiseAndSetIfChanged(ref _showCopyButton, value);
    }
    
    private bool _isEditable;
    public bool IsEditable
    {
        get => _isEditable;
        set => this.RaiseAndSetIfChanged(ref _isEditable, value);
    }
    
    /// <summary>
    /// Reference to the parent viewmodel for navigation purposes.
    /// </summary>
    public SideBySideDiffViewModel? ParentViewModel { get; set; }
    
    // Computed convenience properties
    public bool IsUnchanged => ChangeType == ChangeType.Unchanged;
    public bool IsInserted => ChangeType == ChangeType.Inserted;
    public bool IsDeleted => ChangeType == ChangeType.Deleted;
    public bool IsModified => ChangeType == ChangeType.Modified;
    public bool IsImaginary => ChangeType == ChangeType.Imaginary;
}
