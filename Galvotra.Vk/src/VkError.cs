/*
 * Builds a device error from a controller error code and the request that caused it. Both the
 * message text and the critical flag passed to the DeviceError base are derived from those two
 * values.
 */
namespace Galvotra.Vk;

/// <summary>
/// Any code in the fixed capacity and input list below is critical regardless of request.
/// </summary>
public record class VkError(CommandErrorCode Code, CommandRequest Request) : DeviceError(
    FormatError(Code, Request),
    IsErrorCritical(Code, Request)
)
{
    private static string FormatError(CommandErrorCode code, CommandRequest? request)
    {
        string message = $"Ошибка виброконтроллера {code}";
        if (request != null)
            message += $" в ответ на запрос {request}";
        return message;
    }

    private static bool IsErrorCritical(CommandErrorCode code, CommandRequest? request)
    {
        switch (code)
        {
            case CommandErrorCode.TooManyChannels:
            case CommandErrorCode.TooManySpectrums:
            case CommandErrorCode.TooManyTachoChannels:
            case CommandErrorCode.TooManyMounts:
            case CommandErrorCode.InvalidFrequency:
            case CommandErrorCode.InvalidChannelVoltage:
                return true;
        }

        // Any other code is critical only when the failed request was a configuration change. A
        // null request makes it non-critical.
        return request != null && request.CommandCode == CommandCode.ConfigChange;
    }
}
