namespace Pelridex.Shared.Infrastructure.Models
{
    /// <summary>
    /// The tenant credential of a device, as the tenant service sends it (encrypted JSON).
    /// </summary>
    public class TenantViewModel
    {
        public string TenantName { get; set; }
        public string ProductName { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }
}
