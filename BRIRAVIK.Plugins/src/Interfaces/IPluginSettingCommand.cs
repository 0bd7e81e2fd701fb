/*
 * Contract for a plugin setting command: a display name, a DelegateCommand, and CanExecute and
 * Execute, both taking an untyped parameter.
 */
using System;
using BRIRAVIK.Common;
using BRIRAVIK.Services;

namespace BRIRAVIK.Plugins.Interfaces
{
    public interface IPluginSettingCommand
    {
        String DisplayName { get; }
        DelegateCommand Command { get; }
        bool CanExecute(Object obj);
        void Execute(Object obj);
    }
}
