/*
 * Declares AfterLoad, a void method that receives an untyped sequence of argument objects.
 */
using System;
using System.Collections.Generic;

namespace BRIRAVIK.Plugins
{
    public interface IWheelPressComponentAfterLoad
    {
         void AfterLoad(IEnumerable<Object> arguments);
    }
}
