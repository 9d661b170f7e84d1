/*
 * Dispatches a parameter naming a part to one of the store's unroll operations. "SailCanopy" and
 * "SailCanopyReloft" both call UnrollSailCanopy and differ only in passing false or true.
 * Unmatched text or a null parameter does nothing. Any exception is shown via the main view
 * model's DisplayError and ErrorText instead of being rethrown.
 */
using Calleria.UI.Stores;
using System;
using System.Windows;

namespace Calleria.UI.Commands
{
    public class UnrollCommand : CommandBase
    {
        Stores.ParameterStore parameterstore;

        public UnrollCommand(Stores.ParameterStore parameterstore)
        {
            this.parameterstore = parameterstore;
        }

        public override void Execute(object parameter)
        {
            try
            {
                if (parameter != null)
                {
                    // The else-if chain compares exact, case-sensitive ToString text, so only one
                    // unroll runs per execution.
                    if (parameter.ToString() == "LeadingEdge")
                    {
                        parameterstore.UnrollLeadingEdge();
                    }
                    else if (parameter.ToString() == "MiddleStrut")
                    {
                        parameterstore.UnrollMiddleStrut();
                    }
                    else if (parameter.ToString() == "SailCanopy")
                    {
                        parameterstore.UnrollSailCanopy(false);
                    }
                    else if (parameter.ToString() == "SailCanopyReloft")
                    {
                        parameterstore.UnrollSailCanopy(true);
                    }
                    else if (parameter.ToString() == "InfillPanel")
                    {
                        parameterstore.UnrollInfillPanel();
                    }
                    else if (parameter.ToString() == "ContinuousLeadingEdge")
                    {
                        // "ContinuousLeadingEdge" goes to UnrollLEadingEdgeContinuous, a separate
                        // method from the one behind "LeadingEdge" above.
                        parameterstore.UnrollLEadingEdgeContinuous();
                    }
                    
                }

            }
            catch (Exception e)
            {
                parameterstore.mainViewModel.DisplayError = true;
                parameterstore.mainViewModel.ErrorText = e.Message;


            }
        }
    }
}
