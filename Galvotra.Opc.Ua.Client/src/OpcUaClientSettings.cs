/*
 * Holds client identity and endpoint settings with fixed defaults; Program uses them unchanged,
 * and the plugin reads only EndpointUrl, for its status text.
 */
namespace Galvotra.Opc.Ua.Client;

internal sealed class OpcUaClientSettings
{
    public string ApplicationName { get; set; } = "Galvotra.Opc.Ua.Client";
    public string ApplicationUri { get; set; } = "urn:galvotra:opcua:client";
    public string ProductUri { get; set; } = "urn:galvotra:program:galvotra";
    public string EndpointUrl { get; set; } = "opc.tcp://0.0.0.0:4840";
    public string NamespaceUri { get; set; } = "urn:galvotra:ns";
    public bool AllowAnonymous { get; set; } = true;
}
