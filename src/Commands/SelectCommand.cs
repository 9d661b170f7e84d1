/*
 * Routes a parameter naming a curve role to the matching selection method on the store's
 * selectedCurves object. Matching is exact and case-sensitive on parameter.ToString(), and the
 * checks form an else-if chain, so at most one selection runs. Unrecognized text or a null
 * parameter does nothing. Any exception thrown during selection is caught and reported through the
 * main view model's DisplayError flag and ErrorText.
 */
using Calleria.UI.Stores;
using System;
using System.Windows;

namespace Calleria.UI.Commands
{
    public class SelectCommand : CommandBase
    {
        Stores.ParameterStore parameterstore;

        public SelectCommand(Stores.ParameterStore parameterstore)
        {
            this.parameterstore = parameterstore;
        }

        public override void Execute(object parameter)
        {
            try
            {
                if (parameter != null)
                {
                    if (parameter.ToString() == "LeadingEdge")
                    {
                        parameterstore.selectedCurves.SelectUnassignedLE();
                    }
                    else if (parameter.ToString() == "TrailingEdge")
                    {
                        parameterstore.selectedCurves.SelectUnassignedTE();
                    }
                    else if (parameter.ToString() == "MiddleProfile")
                    {
                        parameterstore.selectedCurves.SelectMiddleCurve();
                    }
                    else if (parameter.ToString() == "StroutTop")
                    {
                        parameterstore.selectedCurves.SelectStrutTop();
                    }
                    else if (parameter.ToString() == "StroutBottomCurve")
                    {
                        parameterstore.selectedCurves.SelectStrutBottom();
                    }
                    else if (parameter.ToString() == "StrutRibLine")
                    {
                        parameterstore.selectedCurves.SelectStrutRib();
                    }
                    else if (parameter.ToString() == "InfillPanelEdges")
                    {
                        parameterstore.selectedCurves.SelectInfillPanel();
                    }
                    else if (parameter.ToString() == "CurvesOnCanopy")
                    {
                        parameterstore.selectedCurves.SelectMeshCanopySailCurve();
                    }

                   
                }

            }
            catch (Exception e)
            {
                // Setting DisplayError and ErrorText lets the UI show the message instead of the
                // exception propagating out of Execute.
                parameterstore.mainViewModel.DisplayError = true;
                parameterstore.mainViewModel.ErrorText = e.Message;
            }
        }
    }
}
