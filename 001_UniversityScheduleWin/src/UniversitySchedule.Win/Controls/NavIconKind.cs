namespace UniversitySchedule.Win.Controls;

/// <summary>Icons available for navigation items.</summary>
public enum NavIconKind { Calendar = 0, Document = 1, Person = 2, Menu = 3 }
