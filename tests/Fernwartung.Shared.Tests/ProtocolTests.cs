/*
 * Serializes protocol messages with System.Text.Json and checks the exact JSON written, then reads
 * each message back to confirm that names and defaults survive the round trip.
 */
using System.Text.Json;
using Fernwartung.Shared.Protocol;

namespace Fernwartung.Shared.Tests;

public class ProtocolTests
{
    [Fact]
    public void HelloMessage_UsesSnakeCaseNamesAndReadsBack()
    {
        var json = JsonSerializer.Serialize(new HelloMessage
        {
            DeviceUid = "geraet-1",
            OsVersion = "Windows 11",
            ClientVersion = AppVersion.Value,
            LocalIps = ["10.0.0.5"],
        });

        Assert.Contains("\"type\":\"hello\"", json);
        Assert.Contains("\"device_uid\":\"geraet-1\"", json);
        Assert.Contains("\"os_version\":\"Windows 11\"", json);
        // There are no quotes around the value, so the client version is written as a JSON number.
        Assert.Contains($"\"client_version\":{AppVersion.Value}", json);
        var back = JsonSerializer.Deserialize<HelloMessage>(json)!;
        // Role was never set, so reading back yields its default "device".
        Assert.Equal("device", back.Role);
        Assert.Equal(["10.0.0.5"], back.LocalIps);
    }

    [Fact]
    public void SystemInfoResponse_WritesNestedEntriesAndUnfilledListsAsEmpty()
    {
        var json = JsonSerializer.Serialize(new SystemInfoResponseMessage
        {
            RequestId = "r-7",
            Sessions = [new SystemInfoSession { UserName = "anna", SessionId = 2, State = "Active" }],
            Disks = [new SystemInfoDisk { Name = "C:", TotalBytes = 500, FreeBytes = 100 }],
            Processes = [new SystemInfoProcess { Name = "explorer.exe", Pid = 42, MemoryMb = 80 }],
            TotalRamMb = 16384,
        });

        Assert.Contains("\"request_id\":\"r-7\"", json);
        // Whole nested objects are matched, so field order and snake_case names inside each list
        // entry are fixed.
        Assert.Contains("{\"user_name\":\"anna\",\"session_id\":2,\"state\":\"Active\"}", json);
        Assert.Contains("{\"name\":\"C:\",\"total_bytes\":500,\"free_bytes\":100}", json);
        Assert.Contains("{\"name\":\"explorer.exe\",\"pid\":42,\"memory_mb\":80}", json);
        // LocalGroups and IpAddresses were left out of the initializer, yet they must serialize as
        // empty arrays, not null or missing.
        Assert.Contains("\"local_groups\":[]", json);
        Assert.Contains("\"ip_addresses\":[]", json);
        // The round trip restores nested list entries as well as scalar totals.
        var back = JsonSerializer.Deserialize<SystemInfoResponseMessage>(json)!;
        Assert.Equal("anna", back.Sessions.Single().UserName);
        Assert.Equal(100, back.Disks.Single().FreeBytes);
        Assert.Equal(42, back.Processes.Single().Pid);
        Assert.Equal(16384, back.TotalRamMb);
    }
}
