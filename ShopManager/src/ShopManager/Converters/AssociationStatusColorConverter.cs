/*
 * Turns an association status into a brush, a text label or a visibility for WPF bindings. Every
 * converter accepts an AssociationViewModel or a boxed AssociationStatus, and three of them also
 * accept a ComponentViewModel. For a component, those three climb the ParentAssembly links to the
 * top assembly and read the status of the ComponentLineItem in that assembly's Association whose
 * Cid matches the component's. The four converters share no state: each Convert call resolves its
 * input to a nullable status and maps it through a switch. ConvertBack does no conversion,
 * returning null in two converters and throwing NotSupportedException in the other two, so they
 * suit one-way bindings.
 */
using System;
using System.Linq;
using System.Windows.Data;
using BRIRAVIK.Data;
using BRIRAVIK.Services.ViewModels;

namespace ShopManager.Converters {
    /// <summary>
    /// Colours a status green for Success, blue for Warning and red for Rejected or
    /// ValidationError. NotSubmitted, Processing, Delete, a null status and any unsupported input
    /// all come out black.
    /// </summary>
    public class AssociationStatusColorConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            AssociationStatus? tempStatus = null;

            var cvm = value as ComponentViewModel;

            if (cvm != null) {

                // Climbs to the root assembly rather than stopping at the owning one. For example,
                // component → A1 → A0 → null stops the loop at A0, and the line item is looked up
                // in A0's Association. A component with no parent leaves parentAssembly null, so
                // the status is null.
                AssemblyViewModel parentAssembly = cvm?.ParentAssembly;
                while (parentAssembly?.ParentAssembly != null) {
                    parentAssembly = parentAssembly.ParentAssembly;
                }

                // OfType skips line items that are not ComponentLineItem. FirstOrDefault takes the
                // first item with an equal Cid, so among duplicate Cids the earliest wins. With no
                // match, no Association or no assembly, the null-conditional chain gives a null
                // status.
                tempStatus = parentAssembly?.Association?.LineItems.OfType<ComponentLineItem>().FirstOrDefault(a => a.Cid == cvm?.Cid)?.Status;
            } else {
                var avm = value as AssociationViewModel;

                if (avm != null) {
                    tempStatus = avm.Status;
                } else if (value is AssociationStatus) {
                    tempStatus = (AssociationStatus)value;
                } else {
                    // Any other input, null included, leaves before the switch and is drawn black.
                    return System.Windows.Media.Brushes.Black;
                }
            }

            // A null status reaches the default branch.
            switch (tempStatus) {
                case AssociationStatus.NotSubmitted:
                    return System.Windows.Media.Brushes.Black;
                case AssociationStatus.Processing:
                    return System.Windows.Media.Brushes.Black;
                case AssociationStatus.Success:
                    return System.Windows.Media.Brushes.Green;
                case AssociationStatus.Warning:
                    return System.Windows.Media.Brushes.Blue;
                case AssociationStatus.Rejected:
                    return System.Windows.Media.Brushes.Red;
                case AssociationStatus.ValidationError:
                    return System.Windows.Media.Brushes.Red;
                case AssociationStatus.Delete:
                    return System.Windows.Media.Brushes.Black;
                default:
                    return System.Windows.Media.Brushes.Black;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return null;
        }
    }

    /// <summary>
    /// Labels a status for display. Because a ComponentViewModel is not handled, a component, null
    /// or any other object becomes a null status and reads "Not submitted".
    /// </summary>
    public class AssociationStatusConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {

            AssociationStatus? tempStatus;

            var avm = value as AssociationViewModel;

            if (avm != null) {
                tempStatus = avm.Status;
            } else if (value is AssociationStatus) {
                tempStatus = (AssociationStatus)value;
            } else {
                tempStatus = null;
            }

            switch (tempStatus) {
                // A null status shares the NotSubmitted label, so unrecognised input looks the
                // same as an association that was never submitted.
                case null:
                case AssociationStatus.NotSubmitted:
                    return "Not submitted";
                case AssociationStatus.Processing:
                    return "Processing";
                case AssociationStatus.Success:
                    return "Success";
                case AssociationStatus.Warning:
                    return "WARNING";
                case AssociationStatus.Rejected:
                    // Rejected and ValidationError both show "ERROR", so the label alone does not
                    // tell the two apart.
                    return "ERROR";
                case AssociationStatus.ValidationError:
                    return "ERROR";
                case AssociationStatus.Delete:
                    return "Delete";
                // Only an enum value outside the named members, such as a cast integer, reaches
                // this branch, and it yields null rather than a label.
                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Works like AssociationStatusConverter but also accepts a ComponentViewModel. It separates
    /// "no line item" from "not submitted": a component without a matching line item, or an
    /// unsupported input, yields null instead of a label.
    /// </summary>
    public class AssociationLineItemStatusConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            AssociationStatus? tempStatus = null;

            var cvm = value as ComponentViewModel;

            if (cvm != null) {

                AssemblyViewModel parentAssembly = cvm?.ParentAssembly;
                while (parentAssembly?.ParentAssembly != null) {
                    parentAssembly = parentAssembly.ParentAssembly;
                }

                // Uses the same root-assembly lookup as the colour converter, but keeps the line
                // item itself so that a missing item can be told apart from an item whose status
                // is null.
                var lineItem = parentAssembly?.Association?.LineItems.OfType<ComponentLineItem>().FirstOrDefault(a => a.Cid == cvm?.Cid);

                if (lineItem == null) {
                    // Returning before the switch is what keeps a component outside the
                    // association from reading "Not submitted".
                    return null;
                }
                
                tempStatus = lineItem.Status;
            } else {
                var avm = value as AssociationViewModel;

                if (avm != null) {
                    tempStatus = avm.Status;
                } else if (value is AssociationStatus) {
                    tempStatus = (AssociationStatus)value;
                } else {
                    return null;
                }
            }

            switch (tempStatus) {
                // Null can reach here only from an AssociationViewModel or a found line item,
                // since missing or unsupported input has already returned.
                case null:
                case AssociationStatus.NotSubmitted:
                    return "Not submitted";
                case AssociationStatus.Processing:
                    return "Processing";
                case AssociationStatus.Success:
                    return "Success";
                case AssociationStatus.Warning:
                    return "WARNING";
                case AssociationStatus.Rejected:
                    return "ERROR";
                case AssociationStatus.ValidationError:
                    return "ERROR";
                case AssociationStatus.Delete:
                    return "Delete";
                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Shows the element for Success, Warning, Rejected and ValidationError. It collapses it for
    /// NotSubmitted, Processing, Delete, a null status and any unsupported input.
    /// </summary>
    public class AssociationStatusToHyperlinkVisiblityConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            AssociationStatus? tempStatus = null;

            var cvm = value as ComponentViewModel;

            if (cvm != null) {

                AssemblyViewModel parentAssembly = cvm?.ParentAssembly;
                while (parentAssembly?.ParentAssembly != null) {
                    parentAssembly = parentAssembly.ParentAssembly;
                }

                // A component with no matching line item, or with no parent assembly, gets a null
                // status and so collapses.
                tempStatus = parentAssembly?.Association?.LineItems.OfType<ComponentLineItem>().FirstOrDefault(a => a.Cid == cvm?.Cid)?.Status;
            } else {
                var avm = value as AssociationViewModel;

                if (avm != null) {
                    tempStatus = avm.Status;
                } else if (value is AssociationStatus) {
                    tempStatus = (AssociationStatus)value;
                } else {
                    return System.Windows.Visibility.Collapsed;
                }
            }

            switch (tempStatus) {
                case AssociationStatus.NotSubmitted:
                    return System.Windows.Visibility.Collapsed;
                case AssociationStatus.Processing:
                    return System.Windows.Visibility.Collapsed;
                case AssociationStatus.Success:
                    return System.Windows.Visibility.Visible;
                case AssociationStatus.Warning:
                    return System.Windows.Visibility.Visible;
                case AssociationStatus.Rejected:
                    return System.Windows.Visibility.Visible;
                case AssociationStatus.ValidationError:
                    return System.Windows.Visibility.Visible;
                case AssociationStatus.Delete:
                    return System.Windows.Visibility.Collapsed;
                default:
                    return System.Windows.Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return null;
        }
    }
}
