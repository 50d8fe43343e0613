/*
 * Carries a changed tenant's code and change time; only this assembly constructs it.
 */
using System;

namespace TELTATRO.ServiceInfrastructure.Tenancy;


public sealed class TenancyChangedEventArgs : EventArgs
{
    public required string CodeOfChangedTenant { get; init; }
    public required DateTime TimeOfChange { get; init; }

    internal TenancyChangedEventArgs()
    {
    }
}
