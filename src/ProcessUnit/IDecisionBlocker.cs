/*
 * Decides whether a decision is blocked at a given time and reports why.
 */
using System;
using Recar2.Algorithms;

namespace Recar2.ProcessUnit
{
    public interface IDecisionBlocker
    {
        bool ShouldBlock(Decision decision, DateTime now, out string reason);
    }
}
