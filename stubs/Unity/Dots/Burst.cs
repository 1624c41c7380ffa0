// Stand-in for Unity.Burst: [BurstCompile] marks jobs for the Burst compiler; here the jobs run as plain C#.
using System;

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public class BurstCompileAttribute : Attribute { }
}
