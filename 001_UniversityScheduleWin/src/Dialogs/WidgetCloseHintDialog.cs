using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using UniversitySchedule.Win;

namespace UniversitySchedule.Win.Dialogs;

/// <summary>Visual choice results for the widget close hint dialog.</summary>
public enum WidgetCloseHintChoice { Cancel = 0, Understand = 1, NeverAgain = 2 }
