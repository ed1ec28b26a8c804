/*
 * Lists network interfaces that are up and not loopback as snapshots sorted by display name.
 * IsMonitorCandidate is also the first filter the speed monitor applies when it sums byte counts,
 * so the adapters offered for selection and the ones counted pass the same test.
 */
using System.Net.NetworkInformation;

namespace NetMo.Network;

public sealed class AdapterInfo
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required string Description { get; init; }

    public required NetworkInterfaceType Type { get; init; }

    public required OperationalStatus Status { get; init; }

    /// <summary>
    /// Falls back to Name when Description is null, empty or only whitespace.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Description) ? Name : Description;

    public static IReadOnlyList<AdapterInfo> GetAvailableAdapters()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(IsMonitorCandidate)
            .Select(nic => new AdapterInfo
            {
                Id = nic.Id,
                Name = nic.Name,
                Description = nic.Description,
                Type = nic.NetworkInterfaceType,
                Status = nic.OperationalStatus
            })
            .OrderBy(static a => a.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static bool IsMonitorCandidate(NetworkInterface nic)
    {
        if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
        {
            return false;
        }

        if (nic.OperationalStatus != OperationalStatus.Up)
        {
            return false;
        }

        return true;
    }
}
