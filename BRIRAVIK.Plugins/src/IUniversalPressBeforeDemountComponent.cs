/*
 * Declares BeforeDemount, which takes an untyped sequence of argument objects and returns a bool.
 */
using System;
using System.Collections.Generic;

namespace BRIRAVIK.Plugins
{
    public interface IUniversalPressBeforeDemountComponent
    {
        bool BeforeDemount(IEnumerable<Object> arguments);
    }
}
