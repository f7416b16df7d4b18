using System.Windows;
using Etykieta.Services;

namespace Etykieta
{
    /// <summary>
    /// Okno główne z kontrolkami, które WpfUiManager wyszukuje po nazwie.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly WpfUiManager _ui;

        public MainWindow()
        {
            InitializeComponent();
            _ui = new WpfUiManager(this);

            // Po pokazaniu okna wszystkie pola są ukryte, dopóki układ ich nie pokaże
            Loaded += (s, e) => _ui.UkryjWszystkie();
        }
    }
}
