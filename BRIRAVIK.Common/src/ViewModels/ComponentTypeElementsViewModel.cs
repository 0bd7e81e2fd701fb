/*
 * Represents one component type as a tree node built on TreeViewItemBase. It holds a type name, an
 * assembly flag and the type's data fields, and its two setters call OnPropertyChanged only on a
 * real change.
 */
using System;
using System.Collections.ObjectModel;

namespace BRIRAVIK.Common.ViewModels
{
    [Serializable]
    public class ComponentTypeElementsViewModel : TreeViewItemBase
    {
        private string _componentType;
        private bool _isAssembly;
        public bool IsAssembly { get => _isAssembly; 
                                 set { 
                                         // Returning early on an equal value avoids a redundant
                                         // OnPropertyChanged call.
                                         if (value == _isAssembly) return; 
                                         _isAssembly = value; 
                                         OnPropertyChanged("IsAssembly");
                                     } 
                               }
        public string ComponentType { get => _componentType; 
                                      set { 
                                              if (value == _componentType) return; 
                                              _componentType = value; 
                                              OnPropertyChanged("ComponentType");
                                          } 
                                    }

        /// <summary>
        /// This is a plain auto-property: replacing the whole collection calls no
        /// OnPropertyChanged, and the constructor leaves it null until something assigns it.
        /// </summary>
        public ObservableCollection<ComponentDataField> Elements { get; set; }

        public ComponentTypeElementsViewModel() : base()
        {
        }
    }
}
