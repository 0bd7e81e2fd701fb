/*
 * Extends ComponentDataField with a nullable hidden flag and a requirement condition string. Each
 * setter calls OnPropertyChanged with its property name, but only when the stored value actually
 * changes.
 */
using System;

namespace BRIRAVIK.Common.ViewModels
{
    [Serializable]
    public class ComponentPropertyViewModel : ComponentDataField
    {
        private bool? _hidden;
        private string _requirementCondition;
        public bool? Hidden { get => _hidden;
                              set { 
                                      // With a nullable bool, null equals null, so setting null
                                      // twice skips the call, while null versus false counts as a
                                      // change.
                                      if (value == _hidden) return; 
                                      _hidden = value; 
                                      OnPropertyChanged("Hidden");
                                  } 
                            }

        public string RequirementCondition { get => _requirementCondition; 
                                              set { 
                                                      // Strings compare by content, so assigning an equal
                                                      // string from another instance returns early.
                                                      if (value == _requirementCondition) return; 
                                                      _requirementCondition = value; 
                                                      OnPropertyChanged("RequirementCondition");
                                                  } 
                                            }

        public ComponentPropertyViewModel() : base()
        {
        }
    }
}
