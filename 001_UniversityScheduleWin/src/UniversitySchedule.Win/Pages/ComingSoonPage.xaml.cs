using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace UniversitySchedule.Win.Pages;

/// <summary>
/// Honest placeholder for a feature whose settings shell is in place but whose
/// behavior lands later — never implies the switch already does something.
/// </summary>
public sealed partial class ComingSoonPage : Page, ICrumbProvider
{
    /// <summary>
    /// Static because Prepare runs before navigation creates the page instance; each later call
    /// overwrites these values.
    /// </summary>
    private static string _pendingTitle = "";
    private static string _pendingMessage = "";
    private static string[] _pendingParents = { "我的", "课程管理" };

    public ComingSoonPage()
    {
        InitializeComponent();
    }

    public static void Prepare(string title, string message, params string[] parents)
    {
        _pendingTitle = title;
        _pendingMessage = message;
        // An empty parents list keeps the parents from the previous call, not the initial
        // defaults.
        if (parents.Length > 0) _pendingParents = parents;
    }

    public IReadOnlyList<string> Crumbs()
    {
        var list = new List<string>(_pendingParents) { _pendingTitle };
        return list;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        MessageText.Text = _pendingMessage;
    }
}
