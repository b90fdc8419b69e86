/*
 * The four Modbus data areas a node address can name.
 */
namespace Galvotra.Common.Opc.Model;

internal enum MbArea
{
    Coil,
    DiscreteInput,
    InputRegister,
    HoldingRegister,
}
