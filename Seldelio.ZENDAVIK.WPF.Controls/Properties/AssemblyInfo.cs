using System.Windows;

// Generic.xaml in this assembly holds the default styles of its controls (PTabItem, PButtonRound).
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
