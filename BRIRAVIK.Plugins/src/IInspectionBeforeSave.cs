/*
 * Declares a hook: GetArguments lists Type values, and BeforeSave takes argument objects and
 * returns a bool plus a message.
 */
using System;
using System.Collections.Generic;

namespace BRIRAVIK.Plugins
{
   public interface IInspectionBeforeSave
    {


       Type[] GetArguments();

        bool BeforeSave(IEnumerable<object> arguments, out string message);

    }
}
