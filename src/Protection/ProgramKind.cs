/*
 * Product kinds stored as short, starting from Undefined at zero.
 */
namespace Recar2.Protection
{
    internal enum ProgramKind : short
    {
        Undefined,
        SDK,
        Automarshal,
        Roadmarshal,
        Client,
        Weighing,
        AutomarshalLight,
        Service
    }
}
