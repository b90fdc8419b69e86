/*
 * Describes a serial-port device's connection settings and checks them, with subclasses supplying
 * the channel count and summary text. Validate gathers every failed rule rather than stopping at
 * the first, so all problems come back together, each tagged with its property name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO.Ports;

namespace Galvotra;

public abstract record SerialPortDeviceProfile(
        string PortName,
        int BaudRate,
        int DataBits,
        Parity Parity,
        StopBits StopBits
    ) : IDeviceProfile, IValidatableObject
{
    public abstract int ChannelsCount { get; }
    public abstract string ShortInfo { get; }

    public virtual List<ValidationResult> Validate(ValidationContext validationContext)
    {
        List<ValidationResult> results = [];

        // The port is checked against those present when the call runs, so the same profile can
        // pass on one node and fail on another.
        if (!SerialPort.GetPortNames().Contains(PortName))
        {
            results.Add(new($"Порт «{PortName}» не существует на Хабе {AppConfig.NodeGuid}", [nameof(PortName)]));
        }

        if (BaudRate <= 0)
        {
            results.Add(new("Заведомо некорректная скорость обмена данными", [nameof(BaudRate)]));
        }

        if (DataBits <= 0)
        {
            results.Add(new("Заведомо некорректное количество бит данных", [nameof(DataBits)]));
        }

        if (StopBits == StopBits.None)
        {
            results.Add(new("Заведомо некорректное количество стоп-бит", [nameof(StopBits)]));
        }

        return results;
    }

    /// <summary>
    /// Forwards to the public virtual method, so subclass overrides also run under DataAnnotations
    /// validation.
    /// </summary>
    IEnumerable<ValidationResult> IValidatableObject.Validate(ValidationContext validationContext)
    {
        return Validate(validationContext);
    }
}
