/*
 * Holds default settings for a Modbus client application: its name, application and product URIs,
 * endpoint URL, namespace URI and whether anonymous access is allowed. Each is a settable property
 * with a default value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

#nullable disable

namespace Galvotra.Modbus.Client
{
    internal sealed class MbClientSettings
    {
        public string ApplicationName { get; set; } = "Galvotra.Modbus.Client";
        public string ApplicationUri { get; set; } = "urn:galvotra:modbus:client";
        public string ProductUri { get; set; } = "urn:galvotra:program:galvotra";
        public string EndpointUrl { get; set; } = "mb.tcp://0.0.0.0:502";
        public string NamespaceUri { get; set; } = "urn:galvotra:ns";
        public bool AllowAnonymous { get; set; } = true;
    }
}
