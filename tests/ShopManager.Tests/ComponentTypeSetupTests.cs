using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Tools.ConditionEvaluator;
using LORRANIA.Charts;
using ShopManager.AssemblyBuilder.ViewModels;
using SystemManager;
using Xunit;

namespace ShopManager.Tests
{
    /// <summary>
    /// The System Manager's component types: their elements, rules and lookups, the layout of their
    /// assembly configurations and their chart settings.
    /// </summary>
    public class ComponentTypeSetupTests
    {
        /// <summary>
        /// Opened from the pane, a type lists its elements as its tree; a rule typed in the element
        /// view is saved with the element.
        /// </summary>
        [Fact]
        public void AComponentTypesElementsAreListedAsItsTreeAndAChangedElementIsSaved()
        {
            var element = new ComponentElementDescriptionViewModel
            {
                ElementId = "SerialNumber", DisplayName = "Serial number", AarShopCode = "ABCD", ComponentType = "WHEEL",
                Hidden = new Condition(), Requirement = new ElementRequirementViewModel()
            };
            ElementDescriptionViewModel saved = null;
            // Only GetComponentTypes has an answer: the one type WHEEL. Every other call gets
            // null.
            ServiceLocator.Instance.AddService(Fake<IComponentService>.Of(call => call.MethodName == nameof(IComponentService.GetComponentTypes) ? new[] { new ComponentTypeViewModel { Name = "WHEEL" } } : null));
            ServiceLocator.Instance.AddService(Fake<IAssemblyConfigurationService>.Of(call => new List<AssemblyConfiguration>()));
            ServiceLocator.Instance.AddService(Fake<IElementDescriptionService>.Of(call =>
            {
                if (call.MethodName == nameof(IElementDescriptionService.SaveEditableElementDescription))
                    saved = (ElementDescriptionViewModel)call.Args[0];
                return call.MethodName == nameof(IElementDescriptionService.GetEditableComponentElementDescriptions) ? new List<ElementDescriptionViewModel> { element } : null;
            }));
            var workspace = SystemManagerTests.Workspace();
            var pane = new ManageComponentTypesViewModel(workspace);

            // Managing the single type opens its setup as the active document.
            pane.ManageComponentTypeCommand.Execute(pane.ComponentTypes.Single());
            var document = (ComponentTypeSetupViewModel)workspace.ActiveDocument;
            Assert.Equal("WHEEL", document.Tree.Single().ComponentType);
            Assert.Equal(new[] { "SerialNumber" }, document.Tree.Single().Elements.Select(e => e.ElementId));

            document.SelectedElement = document.Elements.Single();
            document.SelectedElement.Hidden.Expression = "IsNullOrEmpty(Name)";
            Assert.True(document.Save());
            // The element handed out by the service is the one saved, not a copy.
            Assert.Same(element, saved);
            Assert.Equal("IsNullOrEmpty(Name)", saved.Hidden.Expression);
        }

        [WpfFact]
        public void AnElementInUseIsNotDeleted()
        {
            var deleted = new List<string>();
            string message = null;
            ServiceLocator.Instance.AddService(Fake<IShopService>.Of(call => call.MethodName == nameof(IShopService.GetShopCodes) ? (object)new[] { "ABCD" } : new List<Machine>()));
            ServiceLocator.Instance.AddService(Fake<IOeeService>.Of(call => new List<RunRateViewModel>()));
            // A resource lookup answers with its second argument, so the message checked below is
            // the text the pane passes there.
            ServiceLocator.Instance.AddService(Fake<IResourceService>.Of(call => call.Args[1]));
            // The assignment also makes the message the dialog's answer.
            ServiceLocator.Instance.AddService(Fake<IDialogService>.Of(call => message = (string)call.Args[0]));
            ServiceLocator.Instance.AddService(Fake<IElementDescriptionService>.Of(call =>
            {
                if (call.MethodName == nameof(IElementDescriptionService.Delete))
                    deleted.Add(((ComponentElementDescriptionViewModel)call.Args[0]).ElementId);
                // Only SerialNumber is in use, so only Note may be deleted.
                return call.MethodName == nameof(IElementDescriptionService.InUse) ? (object)((string)call.Args[0] == "SerialNumber") : null;
            }));
            var pane = new ManageRunRatesViewModel(SystemManagerTests.Workspace());

            pane.RemoveElementCommand.Execute(new ComponentElementDescriptionViewModel { ElementId = "SerialNumber", AarShopCode = "ABCD" });
            pane.RemoveElementCommand.Execute(new ComponentElementDescriptionViewModel { ElementId = "Note", AarShopCode = "ABCD" });

            Assert.Equal(new[] { "Note" }, deleted);
            Assert.Equal("The element is in use and cannot be deleted.", message);
        }

        /// <summary>
        /// The settings for all stations are what a user without settings of his own reads; his own
        /// come first once saved.
        /// </summary>
        [WpfFact]
        public void ChartSettingsSavedForAllStationsAndForTheUserAreReadBackByTheChart()
        {
            // Every question a dialog asks is answered "Yes".
            ServiceLocator.Instance.AddService(Fake<IDialogService>.Of(call => "Yes"));
            // A fresh type name, so no settings saved under it earlier are read back.
            var type = new ComponentTypeViewModel { Name = "WHEEL-" + Guid.NewGuid().ToString("N") };
            // true is the settings for all stations; false is the user's own.
            var system = new ChartSettingsViewModel(true, type);
            system.SelectedChartSettings.TitleFontSize = 20;
            system.SaveCommand.Execute(null);
            Assert.Equal(20, MountingChartSettings.FromXml(ChartSettingsViewModel.ReadChartSettings(type.Name)).TitleFontSize);

            var user = new ChartSettingsViewModel(false, type);
            Assert.Equal(20, user.SelectedChartSettings.TitleFontSize);
            user.SelectedChartSettings.TitleFontSize = 16;
            user.SaveCommand.Execute(null);
            // Once the user has saved his own, the chart reads 16, while the settings for all
            // stations still hold 20.
            Assert.Equal(16, MountingChartSettings.FromXml(ChartSettingsViewModel.ReadChartSettings(type.Name)).TitleFontSize);
            Assert.Equal(20, new ChartSettingsViewModel(true, type).SelectedChartSettings.TitleFontSize);
        }

        /// <summary>
        /// A configuration opened from its component type is rotated in the assembly builder and
        /// saved on Ok (the builder's positions hold a WPF ImageSource).
        /// </summary>
        [WpfFact]
        public void ALayoutRotationIsSavedThroughTheConfigurationService()
        {
            var configuration = new AssemblyConfiguration { Name = "Standard", ComponentType = "WHEELSET" };
            configuration.ComponentConfigurations.Add(new ComponentConfiguration { Name = "Wheel 1", ComponentType = "WHEEL", Index = 1 });
            AssemblyConfiguration saved = null;
            // The cast to object is needed because the two branches have different list types.
            ServiceLocator.Instance.AddService(Fake<IElementDescriptionService>.Of(call => call.MethodName == nameof(IElementDescriptionService.GetEditableComponentElementDescriptions)
                ? (object)new List<ElementDescriptionViewModel>()
                : new List<ComponentElementViewModel>()));
            ServiceLocator.Instance.AddService(Fake<IAssemblyConfigurationService>.Of(call =>
            {
                switch (call.MethodName)
                {
                    case nameof(IAssemblyConfigurationService.Save):
                        saved = (AssemblyConfiguration)call.Args[0];
                        return true;
                    case nameof(IAssemblyConfigurationService.GetAssemblyConfigurationNames):
                        return new List<AssemblyConfigurationName>();
                    default:
                        return new List<AssemblyConfiguration> { configuration };
                }
            }));
            // The dialog plays the user: it turns the single component once clockwise and presses
            // Ok.
            ServiceLocator.Instance.AddService(Fake<IDialogService>.Of(call =>
            {
                var builder = (AssemblyBuilderSetupViewModel)call.Args[0];
                builder.Components.Single().RotateClockwiseCommand.Execute(null);
                builder.OkCommand.Execute(null);
                return true;
            }));
            var document = new ComponentTypeSetupViewModel(new ComponentTypeViewModel { Name = "WHEELSET" }, SystemManagerTests.Workspace());

            document.OpenConfigurationCommand.Execute(document.Configurations.Single());

            // One clockwise turn from the start is saved as the angle "270".
            Assert.Equal("270", saved.ComponentConfigurations.Single().LayoutSettings["RotationAngle"]);
        }
    }
}
