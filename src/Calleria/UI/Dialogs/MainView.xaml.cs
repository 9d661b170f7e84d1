/*
 * Builds the main view model from the plug-in's ParameterStore, sets it as the data context, gives
 * it this control's Dispatcher and registers it on the store, all before the XAML loads. While the
 * manual radio button is checked, Save and Open are disabled, and a button click enables Reset.
 */
using System.Windows;
using System.Windows.Controls;
using Calleria.UI.ViewModels;
using Calleria.UI.Stores;

namespace Canopy
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView : UserControl
    {
        public MainView()
        {
            // Needs a plug-in to have been constructed first; otherwise Instance() returns null
            // and reading Store throws.
            var paramStore = CalleriaPlugIn.Instance().Store;
            var mainViewModel = new MainViewModel(paramStore);
            
            DataContext = mainViewModel;
            mainViewModel.Dispatcher = this.Dispatcher;  // Dispatcherを明示的に設定
            
            paramStore.mainViewModel = mainViewModel;
        
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ResetButton.IsEnabled = true;
        }
        private void testbutton_Click(object sender, RoutedEventArgs e)
        {
            
        }
        private void HandleCheckedEvent(object sender, RoutedEventArgs e)
        {
            // Checked events can fire while InitializeComponent is still assigning the named
            // elements, so each one may still be null here.
            if (ManualRadio != null && AutoRadio != null)
            {
                bool isLockChecked = ManualRadio.IsChecked ?? false;
                if (SaveButton != null)
                {
                    SaveButton.IsEnabled = !isLockChecked;
                }
                if (OpenButton != null)
                {
                    OpenButton.IsEnabled = !isLockChecked;
                }
            }
        }
    }
}
