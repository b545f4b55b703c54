/*
 * Video source that raises an event when it recognizes a number.
 */
using System;
using Recar2.Algorithms;

namespace Recar2
{
    public interface ISmartVideoSource
    {
        event EventHandler<RecognizedEventArgsVS> NumberRecognized;
    }
}
