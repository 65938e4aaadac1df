/*
 * Base record for outgoing data. The constructor stamps each new instance with a fresh Guid, the
 * UTC creation time, and values read from the local machine and the shared GlobalData state, so
 * each instance reflects the context at the moment it is created.
 */
using System;
using LiteDB;
using Newtonsoft.Json;

namespace Pelridex.Shared.Infrastructure.Models
{
    public abstract class InputModel
    {
        protected InputModel()
        {
            Id = Guid.NewGuid();
            // StandardName is used even while daylight saving is in effect, so the stored zone
            // name does not change with the season.
            TimeZone = TimeZoneInfo.Local.StandardName;
            ComputerName = Environment.MachineName;
            LoggedInUser = GlobalData.CurrentUser.UserName;
            IpAddress = IpProvider.GetIpAddress();
            EmployeeId = GlobalData.Eid;
            MachineId = GlobalData.Mid;
            TenantId = GlobalData.Tid;
            ProductId = GlobalData.Pid;
            InsertedDate = DateTime.UtcNow;
            InstanceId = GlobalData.InstanceId;
        }

        [JsonProperty("Id")] public Guid Id { get; set; }
        [JsonProperty("TimeZone")] public string TimeZone { get; set; }
        [JsonProperty("ComputerName")] public string ComputerName { get; set; }
        [JsonProperty("LoggedInUser")] public string LoggedInUser { get; set; }
        [JsonProperty("IpAddress")] public string IpAddress { get; set; }
        [JsonProperty("EmployeeId")] public Guid EmployeeId { get; set; }
        [JsonProperty("MachineId")] public string MachineId { get; set; }
        /// <summary>
        /// The three BsonIgnore properties are left out of LiteDB documents but still appear in
        /// JSON.
        /// </summary>
        [BsonIgnore]
        [JsonProperty("TenantId")] public Guid TenantId { get; set; }
        [BsonIgnore]
        [JsonProperty("ProductId")] public int ProductId { get; set; }
        /// <summary>
        /// The constructor does not set SerialNumber, so it stays null until a caller assigns it.
        /// </summary>
        [BsonIgnore]
        [JsonProperty("SerialNumber")] public string SerialNumber { get; set; }
        [JsonProperty("InsertedDate")] public DateTime InsertedDate { get; set; }
        [JsonProperty("InstanceId")] public Guid InstanceId { get; set; }
    }
}
