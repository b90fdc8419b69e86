using Galvotra.Tags;
using System;
using System.Collections.Generic;

namespace Galvotra.Vk;


/// <summary>
/// Splits a controller RMS buffer into one fixed 84-byte device header and a run of fixed-size
/// channel records.
/// </summary>
public static class VkRmsParser
{
    // Константы, описывающие максимальное количество агрегатов и каналов.
    private const int DEVICE_TAGS_COUNT = 21;

    // Размер служебной структуры СКЗ одного канала (измерения) в буфере СКЗ, байт.
    private const int CHANNEL_TAG_VALUES_SIZE_V1 = 16;
    private const int CHANNEL_TAG_VALUES_SIZE_V2 = 32;

    /// <summary>
    /// Equals 2√2, the ratio of peak-to-peak to RMS for a sine; version 2 divides channel rms by
    /// it.
    /// </summary>
    const float shiftFactor = 2.828427f;

    public static RmsResponse Parse( ReadOnlySpan<byte> buffer, int version )
    {
        // header is 21 * 4 bytes = 84 bytes
        var minSize = DEVICE_TAGS_COUNT * 4;
        // Shorter than the 84-byte header means there is nothing to read.
        if ( buffer.Length < minSize )
            throw new ArgumentException($"Буфер слишком короткий: {buffer.Length} байт, нужно минимум {minSize}");


        var deviceSpan = buffer.Slice( 0, minSize );

        var channels = buffer.Slice( minSize );

        // A buffer of exactly 84 bytes yields an error response rather than an empty channel list.
        if ( channels.Length == 0 )
            return new RmsResponse( "нет каналов" );

        var mainValue = BitConverter.ToSingle( deviceSpan.Slice( 0, 4 ) );

        // Only the first float of the header is used; version 1 marks the device value
        // OutOfService.
        var deviceValues = new DeviceTagValues( mainValue, version >= 2 ? TagStatus.Good : TagStatus.OutOfService );

        var channelSize = version >= 2 ? CHANNEL_TAG_VALUES_SIZE_V2 : CHANNEL_TAG_VALUES_SIZE_V1;

        // A trailing partial record is logged and dropped: 84 + 100 bytes in version 2 gives 3
        // channels, leaving 4 bytes unread.
        if ( channels.Length % channelSize != 0 )
        {
            Console.Error.WriteLine( $"Размер данных СКЗ ({channels.Length} байт) не кратен размеру одной структуры ({channelSize} байт)" );
            // Продолжаем, но берём только целое число структур
        }

        int channelsCount = channels.Length / channelSize;

        // Выделяем память сразу под все каналы
        var list = new List<ChannelRms>( channelsCount );

        // Any version below 2, including 0 or negative, takes the 16-byte version 1 layout.
        for ( int i = 0; i < channelsCount; i++ )
        {
            var chSpan = channels.Slice( i * channelSize, channelSize );
            
            if ( version >= 2 )
                list.Add( ParseSingleV2( chSpan ) );
            else
                list.Add( ParseSingleV1( chSpan ) );
        }

        return new RmsResponse( deviceValues, list, null );
    }

    /// <summary>
    /// Version 1 record: four floats, main, overall, safety level, rms. BitConverter reads them in
    /// host byte order.
    /// </summary>
    private static ChannelRms ParseSingleV1( ReadOnlySpan<byte> span )
    {
        // Читаем 4 float вручную (порядок как в буфере)
        float controlledMainValue = BitConverter.ToSingle( span.Slice( 0, 4 ) ); // 0-3
        float controlledOverallValue = BitConverter.ToSingle( span.Slice( 4, 4 ) ); // 4-7
        float safetyLevel = BitConverter.ToSingle( span.Slice( 8, 4 ) ); // 8-11
        float rms = BitConverter.ToSingle( span.Slice( 12, 4 ) ); // 12-15

        TagStatus status = TagStatus.Good;
        // A main value of exactly -1 means the channel is not connected.
        if ( controlledMainValue == -1 )
        {
            status = TagStatus.NotConnected;
        };

        return new ChannelRms( status, controlledOverallValue, rms, controlledMainValue, safetyLevel );
    }

    /// <summary>
    /// Version 2 record: the same first 16 bytes as version 1, then direct, inverse, DC component
    /// as floats and frequency as Int32.
    /// </summary>
    private static ChannelRms ParseSingleV2( ReadOnlySpan<byte> span )
    {
        // Читаем 32 byte  
        float controlledMainValue = BitConverter.ToSingle( span.Slice( 0, 4 ) ); // 0-3
        float controlledOverallValue = BitConverter.ToSingle( span.Slice( 4, 4 ) ); // 4-7
        float safetyLevel = BitConverter.ToSingle( span.Slice( 8, 4 ) ); // 8-11
        float rms = BitConverter.ToSingle( span.Slice( 12, 4 ) ); // 12-15

        float controlledDirectMainValue = BitConverter.ToSingle( span.Slice( 16, 4 ) ); // 16-19
        float controlledInverseMainValue = BitConverter.ToSingle( span.Slice( 20, 4 ) ); // 20-23
        float dcComponent = BitConverter.ToSingle( span.Slice( 24, 4 ) ); // 24-27
        int frequency = BitConverter.ToInt32( span.Slice( 28, 4 ) ); // 28-31

        TagStatus status = TagStatus.Good;
        if ( controlledMainValue == -1 )
        {
            status = TagStatus.NotConnected;
        };

        // The overall value read from the buffer is not the first value here; that slot gets rms /
        // 2√2, e.g. rms 2.828427 gives 1. The DC component is the sensor voltage, the frequency the
        // rotation frequency.
        return new ChannelRms( status, rms / shiftFactor, rms, controlledMainValue, safetyLevel, SpeedLf: controlledOverallValue, Voltage: dcComponent, Fo: frequency );
    }
}
