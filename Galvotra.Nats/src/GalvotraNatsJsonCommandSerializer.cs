/*
 * Serializes and deserializes the NATS API message types as JSON using the shared Json.Options.
 * One class serializes ApiCommand, ApiResponse and Announce, but deserializes only ApiCommand and
 * ApiResponse, so Announce cannot be read back through it.
 */
using System.Buffers;
using System.Text.Json;
using NATS.Client.Core;

namespace Galvotra.Nats {
    using CommunityToolkit.HighPerformance;

    internal class GalvotraNatsJsonCommandSerializer :
            INatsSerialize<ApiCommand>,
            INatsDeserialize<ApiCommand>,
            INatsSerialize<ApiResponse>,
            INatsDeserialize<ApiResponse>,
            INatsSerialize<Announce> {
        ApiCommand INatsDeserialize<ApiCommand>.Deserialize(in ReadOnlySequence<byte> buffer) {
            // The buffer is read through a stream view, so a payload split over several segments
            // is parsed without first joining it.
            return JsonSerializer.Deserialize<ApiCommand>(buffer.AsStream(), Json.Options)!;
        }

        ApiResponse INatsDeserialize<ApiResponse>.Deserialize(in ReadOnlySequence<byte> buffer) {
            return JsonSerializer.Deserialize<ApiResponse>(buffer.AsStream(), Json.Options)!;
        }

        void INatsSerialize<ApiCommand>.Serialize(IBufferWriter<byte> bufferWriter, ApiCommand cmd) {
            // Each message is first encoded to a byte array and then copied into the writer in a
            // single write.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(cmd, Json.Options);
            bufferWriter.Write<byte>(bytes);
        }

        void INatsSerialize<ApiResponse>.Serialize(IBufferWriter<byte> bufferWriter, ApiResponse response) {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(response, Json.Options);
            bufferWriter.Write<byte>(bytes);
        }

        void INatsSerialize<Announce>.Serialize(IBufferWriter<byte> bufferWriter, Announce announce) {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(announce, Json.Options);
            bufferWriter.Write<byte>(bytes);
        }
    }
}
