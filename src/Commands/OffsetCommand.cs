/*
 * Maps a parameter whose text is "1" to "4" onto ParameterStore.OffsetCurve with the zero-based
 * index 0 to 3. A null parameter or any other text does nothing. Exceptions from the offset are
 * caught and shown through the main view model's DisplayError and ErrorText.
 */
using Calleria.UI.Stores;
using System;
using System.Windows;

namespace Calleria.UI.Commands
{
    public class OffsetCommand : CommandBase
    {
        Stores.ParameterStore parameterStore;
        public OffsetCommand(Stores.ParameterStore parameterStore)
        {
            this.parameterStore = parameterStore;
        }

        public override void Execute(object parameter)
        {
            try
            {
                if (parameter != null)
                {
                    // The parameter is compared by its ToString text, so a boxed integer 2 and the
                    // string "2" both select index 1.
                    if (parameter.ToString() == "1")
                    {
                        parameterStore.OffsetCurve(0);
                    }
                    if (parameter.ToString() == "2")
                    {
                        parameterStore.OffsetCurve(1);
                    }
                    if (parameter.ToString() == "3")
                    {
                        parameterStore.OffsetCurve(2);
                    }
                    if (parameter.ToString() == "4")
                    {
                        parameterStore.OffsetCurve(3);
                    }
                }

            }
            catch (Exception e)
            {
                parameterStore.mainViewModel.DisplayError = true;
                parameterStore.mainViewModel.ErrorText = e.Message;

            }

        }
    }
}
