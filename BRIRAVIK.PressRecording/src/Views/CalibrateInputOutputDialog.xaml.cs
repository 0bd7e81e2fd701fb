/*
 * Hosts the calibration editor for one input/output channel. When the data context becomes an
 * ICalibrateViewModel, a default control is chosen from the channel type. A control parsed from
 * XAML supplied by the calibration service replaces it when one is available. While the window is
 * open, unhandled dispatcher exceptions anywhere in the application are shown as error message
 * boxes instead of propagating.
 */
using BRIRAVIK.Services;
using BRIRAVIK.PressRecording.ViewModels;
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ALRATRA.Logging;
using System.Windows.Threading;

namespace BRIRAVIK.PressRecording.Views
{
    /// <summary>
    /// Interaction logic for CalibrateInputOutputDialog.xaml
    /// </summary>
    public partial class CalibrateInputOutputDialog : Window
    {
        public CalibrateInputOutputDialog()
        {
            InitializeComponent();
            // The event belongs to the whole application. Detaching it on Closed stops a closed
            // dialog from still handling exceptions, and stops the Application from keeping it
            // referenced.
            Application.Current.DispatcherUnhandledException += CurrentOnDispatcherUnhandledException;
            Closed += (s, args) => Application.Current.DispatcherUnhandledException -= CurrentOnDispatcherUnhandledException;
        }

        private void CurrentOnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(e.Exception.Message, ServiceLocator.Instance.GetService<IResourceService>().GetValue("Error", "Error"),
                new string[] { "Ok" }, MessageDialogIcon.Error);
            // Marking the exception handled stops it from ending the application after the message
            // box is shown.
            e.Handled = true;
        }


        private void LoadCustomView(string instructionName, InputOutputType type)
        {
            try
            {
                UserControl userControl = null;
                switch (type)
                {
                    case InputOutputType.Pressure:
                        userControl = new DefaultForceCalibration();
                        break;
                    case InputOutputType.Distance:
                        userControl = new DefaultDistanceCalibration();
                        break;
                    case InputOutputType.GenericOutput:
                        userControl = new DefaultOutputCalibration();
                        break;
                    // Any unrecognized channel type falls back to the force calibration control.
                    default:
                        userControl = new DefaultForceCalibration();
                        break;
                }

                var instruction = ServiceLocator.Instance.GetService<ICalibrationService>().GetCustomInstruction(instructionName, (short)type);
                if(instruction != null && instruction.CustomView != null)
                {
                    // CustomView holds XAML text, encoded as UTF-8 for the parser. If the parsed
                    // root is not a UserControl, the default control is kept.
                    MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(instruction.CustomView));
                    var content = XamlReader.Load(stream) as UserControl;
                    if(content != null)
                    {
                        userControl = content;
                    }
                }
                // The panel is only cleared after the control is fully built. If anything fails
                // earlier, the error is logged and the previous content stays.
                CustomCalibration.Children.Clear();
                CustomCalibration.Children.Add(userControl);
            }
            catch (XamlParseException xpe)
            {
                Logger.LogException(xpe);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Null when the new context is not an ICalibrateViewModel or has no InputOutput; in
            // that case the current view is left unchanged.
            var inputOutput = (e.NewValue as ICalibrateViewModel)?.InputOutput;
            if (inputOutput == null) return;
            LoadCustomView(inputOutput.CalibrationInstructionName, inputOutput.Type);
        }
    }
}
