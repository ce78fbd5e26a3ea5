using System.Windows;

namespace AlvaLia.App;

/// <summary>
/// Логика приложения (App.xaml).
/// </summary>
public partial class App : Application;
