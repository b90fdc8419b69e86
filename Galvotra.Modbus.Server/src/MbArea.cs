/*
 * Names the four Modbus tables that a node address can refer to.
 */
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using Galvotra.Modbus;

namespace Galvotra.Modbus.Server;

enum MbArea {
	Coil,
	DiscreteInput,
	InputRegister,
	HoldingRegister,
}
