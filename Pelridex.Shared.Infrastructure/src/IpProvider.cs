/*
 * Finds this machine's IP address. It prefers the public address reported by HTTP lookup services
 * and falls back to the local address the OS would use for outbound traffic. GetIpAddress runs the
 * async service loop synchronously and keeps the result in static fields for three minutes. The
 * loop tries each service in order and returns the first reply that parses as an IP address.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Meltelix.Core.Infrastructure;

namespace Pelridex.Shared.Infrastructure;

public class IpProvider
{
    private static string _ipAddress;
    private static DateTime _ipAddressFetchedTime;

    public static string GetIpAddress(bool fetchFresh = false)
    {
        // The cached value is reused only when no refresh is forced, it is non-blank and not
        // loopback, and it is under three minutes old, so a loopback fallback is retried on every
        // call.
        if (!fetchFresh &&
            !string.IsNullOrWhiteSpace(_ipAddress) && _ipAddress != "127.0.0.1" &&
            _ipAddressFetchedTime.AddMinutes(3) > DateTime.UtcNow)
        {
            return _ipAddress;
        }

        _ipAddress = AsyncHelper.RunSync(GetMostReliableIpAddressAsync) ?? GetLocalIpAddress();
        return _ipAddress;
    }

    private static string GetLocalIpAddress()
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0);

            // Connecting a UDP socket sends nothing; it only makes the OS pick the local address
            // that routes to the probe address.
            socket.Connect(Config.ReadValue("RouteProbeAddress") ?? "8.8.8.8", 65530);
            return socket.LocalEndPoint is not IPEndPoint endPoint ? null : endPoint.Address.ToString();
        }
        catch (Exception)
        {
            return "127.0.0.1";
        }
    }

    private static async Task<string> GetMostReliableIpAddressAsync()
    {
        // The timestamp is set before any lookup, so cache age counts from the start of the
        // attempt, even when the local fallback supplies the address.
        _ipAddressFetchedTime = DateTime.UtcNow;

        foreach (var url in GetIpServices())
        {
            var responseString = await GetIpUsingServiceAsync(url);
            if (!string.IsNullOrWhiteSpace(responseString) && IPAddress.TryParse(responseString, out _))
            {
                return responseString;
            }
        }

        return null;
    }

    private static async Task<string> GetIpUsingServiceAsync(string url)
    {
        try
        {
            using var httpClient = new HttpClient();
            using var response = await httpClient.GetAsync(url);
            var responseString = await response.Content.ReadAsStringAsync();
            return responseString;
        }
        catch (Exception)
        {
            // An empty reply fails the check in the caller, which then moves on to the next
            // service.
            return string.Empty;
        }
    }

    /// <summary>
    /// The setting IpServices (addresses separated by commas) replaces the built-in list.
    /// </summary>
    private static List<string> GetIpServices()
    {
        var configured = Config.ReadValue("IpServices");
        if (!string.IsNullOrWhiteSpace(configured))
            return configured.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        return new List<string>
        {
            "http://ipinfo.io/ip",
            "http://api.ipify.org/",
            "http://icanhazip.com/",
            "http://checkip.amazonaws.com"
        };
    }
}
