/*
 * Exposes this machine's local IPv4 address and its router's external IP over HTTP. Each time the
 * controller is constructed, GetIps runs synchronously and waits up to about ten seconds. It reads
 * the local address from the network interfaces and asks a UPnP router for the external one. It
 * saves both to the stored settings when a settings row exists, and puts them in fields that
 * GetIpsRequest returns. A failure at any step is logged, and "Error" stands in for any value not
 * yet obtained.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Open.Nat;
using Serilog;
using local_api.Data.Database;
using local_api.Service;
using local_api.Service.Abstract;
using local_api.Models.Database;

namespace local_api.Controllers
{
    [ApiController]
    [Route("api/network")]
    public class NetworkController : ControllerBase
    {
        private string _localIp;
        private string _externalRouterIp;

        public NetworkController()
        {
           // Blocks the constructor until discovery finishes or its token times out, so a request
           // to this controller can wait for the full timeout.
           var ips = GetIps().Result;
            _externalRouterIp = ips.externalIp;
            _localIp = ips.localIp;
        }
        private async Task<(string externalIp, string localIp)> GetIps()
        {
            var nat = new NatDiscoverer();
            using var cancellationToken = new CancellationTokenSource(10000);
            try
            {
                // Set before router discovery starts, so a failed discovery still reports the real
                // local address in the catch block.
                _localIp = GetLocalIPv4Address();

                var device = await nat.DiscoverDeviceAsync(PortMapper.Upnp, cancellationToken);
                // Stays null if discovery throws, which makes the catch return "Error" for it.
                _externalRouterIp = (await device.GetExternalIPAsync()).ToString();

                var settings = await DbWork.GetSettings();
                // With no settings row, the addresses are returned but not saved.
                if (settings is not null)
                {
                    settings.ComputerLocalIp = _localIp;
                    settings.RouterExternalIp = _externalRouterIp;
                    await DbWork.SaveSettings(settings);
                }

                return (_externalRouterIp, _localIp);
            }
            catch (Exception ex)
            {
                Log.Logger.Error("Ошибка при запросе IP у роутера {ex}", ex);
                return (_externalRouterIp ?? "Error", _localIp ?? "Error");
            }
        }
        /// <summary>
        /// Walks the interfaces in the order the OS lists them and returns the first non-loopback
        /// IPv4 address of the first interface that is up. A down interface or an IPv6-only one is
        /// skipped.
        /// </summary>
        static string GetLocalIPv4Address()
        {
            // Получаем список всех сетевых интерфейсов
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus == OperationalStatus.Up)
                {
                    // Получаем IP-свойства для сетевого интерфейса
                    IPInterfaceProperties ipProps = ni.GetIPProperties();

                    // Перебираем все адреса, связанные с сетевым интерфейсом
                    foreach (UnicastIPAddressInformation ip in ipProps.UnicastAddresses)
                    {
                        // Проверяем, является ли адрес IPv4 и не является ли он loopback-адресом
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip.Address))
                        {
                            return ip.Address.ToString();
                        }
                    }
                }
            }
            // This sentence is returned instead of an address, so callers get a non-IP string
            // rather than null.
            return "No suitable IPv4 address found";
        }
        [HttpGet("ips")]
        [AllowAnonymous]
        public IActionResult GetIpsRequest()
        {
            return Ok(new { 
                ExternalIp = _externalRouterIp, 
                LocalIp = _localIp 
            });
        }
        #region Private fields
        /// <summary>
        /// Static, so it is read once when the type is first used, before any instance constructor
        /// runs, and then shared by all requests.
        /// </summary>
        private static Settings _settings = local_api.Data.Database.DbWork.ReadSettings();
        #endregion

        /// <summary>
        /// Returns true if /.dockerenv exists, or if PID 1's cgroup file mentions docker or
        /// kubepods. Any error while reading that file, such as the path missing on a non-Linux
        /// host, ends in false.
        /// </summary>
        private static bool IsRunningInContainer()
        {
            // Проверка наличия файла /.dockerenv
            if (System.IO.File.Exists("/.dockerenv"))
            {
                return true;
            }

            // Проверка cgroup на наличие ключевых слов, характерных для контейнеров
            try
            {
                var cgroupContents = System.IO.File.ReadAllText("/proc/1/cgroup");
                if (cgroupContents.Contains("docker") || cgroupContents.Contains("kubepods"))
                {
                    return true;
                }
            }
            catch
            {
                // Игнорируем ошибки чтения cgroup
            }

            return false;
        }
    }
}
