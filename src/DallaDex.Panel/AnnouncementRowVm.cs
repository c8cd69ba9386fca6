/*
 * A view model for one announcement row. It copies the text once and raises PropertyChanged only
 * when IsUnread or IsExpanded really change value.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DallaDex.Core.Models;

namespace DallaDex.Panel;

/// <summary>One announcement row of the About window's updates tab.</summary>
public class AnnouncementRowVm : INotifyPropertyChanged
{
    private bool _isUnread;
    private bool _isExpanded;

    public AnnouncementRowVm(AnnouncementDto announcement, bool isUnread)
    {
        Id = announcement.Id;
        Title = announcement.Title;
        Body = announcement.Body;
        _isUnread = isUnread;
    }

    public string Id { get; }
    public string Title { get; }
    public string Body { get; }

    public bool IsUnread
    {
        get => _isUnread;
        // Setting the same value raises no event, so a binding that writes back does not loop.
        set { if (_isUnread != value) { _isUnread = value; OnPropertyChanged(); } }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set { if (_isExpanded != value) { _isExpanded = value; OnPropertyChanged(); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the name of the calling property, so the setters pass no string.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
