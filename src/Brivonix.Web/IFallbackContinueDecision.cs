/*
 * Declares a single check that decides from an exception whether processing should continue.
 */
using System;

namespace Brivonix.Web
{
    public interface IFallbackContinueDecision
    {
        bool ShallContinue(Exception e);
    }
}
