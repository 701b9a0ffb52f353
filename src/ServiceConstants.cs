/*
 * Holds the service name as a shared compile-time string constant.
 */
namespace Fernwartung.Shared;

public static class ServiceConstants
{
    public const string ServiceName = "FernwartungService";
}
