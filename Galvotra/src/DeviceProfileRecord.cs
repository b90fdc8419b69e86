/*
 * Defines database-mapped device profile records. The base record holds an identity id, device id,
 * creation time and optional authoring node guid. The derived record adds JSON contents stored in
 * a JSON column. Its constructor marked with JsonConstructor serves deserialization, and a shorter
 * constructor fills in the id and time. A five-part Deconstruct includes Contents alongside the
 * base fields.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using LinqToDB.Mapping;

namespace Galvotra
{
    public record DeviceProfileNotificationDetails(
        [property: Identity] long Id,
        int DeviceId,
        DateTimeOffset CreatedAt,
        Guid? AuthoredByNodeGuid = null): IHaveLongId;

    public record DeviceProfileRecord: DeviceProfileNotificationDetails
    {
        /// <summary>
        /// With several public constructors, JsonConstructor tells System.Text.Json which one to
        /// use; its parameters bind to properties by matching names.
        /// </summary>
        [JsonConstructor]
        public DeviceProfileRecord(
            long Id,
            int DeviceId,
            DateTimeOffset CreatedAt,
            JsonElement? Contents,
            Guid? AuthoredByNodeGuid = null) :
            base(Id, DeviceId, CreatedAt, AuthoredByNodeGuid)
        {
            this.Contents = Contents;
        }
        /// <summary>
        /// Stored with LinqToDB's Json data type; stays null when no contents are given.
        /// </summary>
        [Column(DataType = LinqToDB.DataType.Json)]
        public JsonElement? Contents { get; init; } = null;

        /// <summary>
        /// Id 0 leaves the value to the identity column on insert, and the creation time is taken
        /// from GalvotraTime.Now.
        /// </summary>
        public DeviceProfileRecord(
            int deviceId,
            JsonElement contents,
            Guid? authoredByNodeGuid = null) :
            this(
                0,
                deviceId,
                GalvotraTime.Now,
                contents,
                AuthoredByNodeGuid: authoredByNodeGuid)
        { }

        /// <summary>
        /// The base positional record only supplies a four-part Deconstruct, so this one puts
        /// Contents fourth, before AuthoredByNodeGuid, in the full constructor's order.
        /// </summary>
        public void Deconstruct(
            out long Id,
            out int DeviceId,
            out DateTimeOffset CreatedAt,
            out JsonElement? Contents,
            out Guid? AuthoredByNodeGuid)
        {
            Id = this.Id;
            DeviceId = this.DeviceId;
            CreatedAt = this.CreatedAt;
            Contents = this.Contents;
            AuthoredByNodeGuid = this.AuthoredByNodeGuid;
        }
    }
}
