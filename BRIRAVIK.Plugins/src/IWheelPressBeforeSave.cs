/*
 * Declares BeforeSave, a void method that receives an untyped sequence of argument objects.
 */
using System;
using System.Collections.Generic;

namespace BRIRAVIK.Plugins
{
   public interface IWheelPressBeforeSave
    {
        void BeforeSave(IEnumerable<Object> arguments);
    }
}
