/*
 * Contract for an edit command: a display name, a DelegateCommand, and CanExecute and Execute,
 * both taking an untyped parameter.
 */
using System;
using System.Windows;
using BRIRAVIK.Common;
using BRIRAVIK.Services;

namespace BRIRAVIK.Plugins.Interfaces
{
   public interface ICustomEditCommand
   {
       String DisplayName { get;}
       DelegateCommand Command { get;}
       bool CanExecute(Object obj);
       void Execute(Object obj);
   }
}
