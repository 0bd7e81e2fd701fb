/*
 * Declares BeforeMount, which takes an untyped sequence of argument objects and returns a bool.
 */
using System;
using System.Collections.Generic;

namespace BRIRAVIK.Plugins
{
    public interface IUniversalPressBeforeMountComponent
    {
        bool BeforeMount(IEnumerable<Object> arguments);
    }
}
