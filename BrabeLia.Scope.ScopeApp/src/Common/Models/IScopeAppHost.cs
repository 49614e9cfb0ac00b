using System;
using BrabeLia.Scope.Devices.ScopeBox;

namespace BrabeLia.Scope.ScopeApp.Common.Models
{
    /// <summary>
    /// What the modules see of the program: the scope box, its connection and the open project.
    /// </summary>
    public interface IScopeAppHost
    {
        event EventHandler Connected;
        event EventHandler Disconnected;
        event EventHandler ProjectChanged;

        bool IsConnected { get; }
        ScopeBox ScopeBox { get; }
        CpuInfo CpuInfo { get; }
        ScopeInfo ScopeInfo { get; }

        CommonSettings CommonSettings { get; }
        ISettingsAccessor ProjectSettings { get; }
    }
}
