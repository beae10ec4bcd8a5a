namespace UniversitySchedule.Win.Controls;

/// <summary>Theme variants.</summary>
public enum ThemeVis { Light = 0, LightA = 1, Dark = 2, DarkA = 3 }
