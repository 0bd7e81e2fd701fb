/*
 * Declares AfterInitialize, a void method that receives an untyped sequence of argument objects.
 */
using System;
using System.Collections.Generic;

namespace BRIRAVIK.Plugins
{
   public interface IWheelPressWheelsetAfterInitialize
    {
       void AfterInitialize(IEnumerable<Object> arguments);
    }

}
