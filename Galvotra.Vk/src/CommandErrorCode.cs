/*
 * Error codes a controller request can end with, each carrying a Russian Description text for
 * display. Values 1 to 12 report rejected or failed request processing, 20 to 25 profile reading
 * and connection failures, 26 to 31 sensor circuit faults, 256 storage and 1000 a fixed value;
 * several names share one value.
 */
using System.ComponentModel;

namespace Galvotra.Vk
{
    /// <summary>
    /// Кода ошибок обработки запроса к контроллеру
    /// </summary>
    /// <remarks>
    /// Взят из vkcmd.h
    /// </remarks>
    public enum CommandErrorCode : uint
    {
        [Description( "ошибок нет" )]
        NoError = 0,
        [Description( "данные не готовы" )]
        DataNotReady = 1,
        [Description( "недопустимые параметры запроса" )]
        InvalidRequest = 2,
        [Description( "виброконтроллер перегружен" )]
        Overload = 3,
        /// <summary>
        /// Alias of Overload: both are 3 with the same description, so text looked up by value
        /// reads the same whichever name is resolved.
        /// </summary>
        [Description( "виброконтроллер перегружен" )]
        Overflow = 3,
        [Description( "выполняется смена профиля" )]
        ChangingProfile = 4,
        [Description( "ошибка записи профиля" )]
        CannotWrite = 5,
        [Description( "количество каналов больше используемых" )]
        TooManyChannels = 6,
        [Description( "количество спектров больше допустимого" )]
        TooManySpectrums = 7,
        [Description( "количество таходатчиков больше количества агрегатов" )]
        TooManyTachoChannels = 8,
        [Description( "неверное распределение таходатчиков" )]
        InvalidTachoChannelsCount = 9,
        [Description( "количество агрегатов больше допустимого" )]
        TooManyMounts = 10,
        /// <summary>
        /// Alias of TooManyMounts with value 10; value 11 has no member, so a raw 11 maps to no
        /// name.
        /// </summary>
        [Description( "количество агрегатов больше допустимого" )]
        TooManyUnits = 10,
        [Description( "неверная максимальная частота сигнала" )]
        InvalidFrequency = 12,

        [Description( "ошибка чтения профиля" )]
        ReadError = 20,

        /// <summary>
        /// Codes 22 to 25 cover a command not sent, timed out, or a broken or missing connection.
        /// </summary>
        [Description( "команда не отослана" )]
        CommandWasNotSent = 22,
        [Description( "выполнение команды просрочено" )]
        CommandTimeout = 23,
        [Description( "соединение разорвано" )]
        ConnectionAborted = 24,
        [Description( "нет соединения" )]
        NetworkError = 25,

        [Description( "недопустимое напряжение питания датчика" )]
        InvalidChannelVoltage = 26,
        [Description( "АЦП неисправен" )]
        AdcFailure = 27,
        [Description( "КЗ цепи датчика" )]
        ShortCircuit = 28,
        [Description( "Обрыв цепи датчика" )]
        Breakaway = 29,
        [Description( "Неправильное подключение датчика" )]
        InvalidCircuit = 30,
        [Description( "Недостоверное значение" )]
        InvalidValue = 31,

        [Description( "Ошибка записи в базу данных" )]
        Storage = 256,
        /// <summary>
        /// Last shares 256 with Storage, the highest value but FixedValue.
        /// </summary>
        [Description( "Ошибка записи в базу данных" )]
        Last = 256,

        [Description( "Значение фиксировано" )]
        FixedValue = 1000
    }
}
