/*
 * Tests for CollectorPipe, the length-prefixed frame codec that carries collector requests and
 * messages across a pipe or a stream. Most tests write values with Write and read them back with
 * Read in the same order, checking that every field survives the trip. Others check that bad
 * length prefixes, null payloads and cut-off frames raise exceptions, and that concurrent writers
 * keep whole frames apart. The last test traces the rules of Valid, which checks incoming
 * requests.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Tests.Collectors;

public class CollectorPipeTests
{
    /// <summary>
    /// Thirty-two hex digits in mixed case. Every request and message here carries this value, and
    /// Valid accepts it as written.
    /// </summary>
    private const string Nonce = "0123456789ABCDEF0123456789abcdef";

    [Fact]
    public async Task RequestAndMessages_CrossAPipePairUnchanged()
    {
        // The server end writes and the client end reads, over an operating-system anonymous pipe.
        using var server = new AnonymousPipeServerStream(PipeDirection.Out);
        using var client = new AnonymousPipeClientStream(PipeDirection.In, server.ClientSafePipeHandle);
        var request = new CollectorRequest(Nonce, ["NETWORK"], ["network.devices"], new NetworkSelection("{A}", "192.168.1.10", 24, true));
        var unknown = new CollectorMessage(Nonce, "ENDPOINT", ObservationCandidate.Unknown("endpoint.tpm.present", SafeReason.PERMISSION_REQUIRED), false, true);
        var known = new CollectorMessage(Nonce, "ENDPOINT", new ObservationCandidate("endpoint.tpm.ready", JsonValue.Create(false)), true, false, "DISCOVERY");
        // Writing runs on its own task because a pipe write can wait for buffer space until the
        // reader drains it. Awaiting the task at the end surfaces any write exception.
        var writing = Task.Run(async () =>
        {
            await CollectorPipe.Write(server, request, CancellationToken.None);
            await CollectorPipe.Write(server, unknown, CancellationToken.None);
            await CollectorPipe.Write(server, known, CancellationToken.None);
            await CollectorPipe.Write(server, true, CancellationToken.None);
        });
        // Frames come back in the order written: the request, the unknown message, the known
        // message, then a bare bool.
        var readRequest = await CollectorPipe.Read<CollectorRequest>(client, CancellationToken.None);
        Assert.Equal(request.Modules, readRequest.Modules);
        Assert.Equal(request.Keys, readRequest.Keys);
        Assert.Equal(request.Network, readRequest.Network);
        var first = await CollectorPipe.Read<CollectorMessage>(client, CancellationToken.None);
        Assert.Null(first.Observation!.Value);
        Assert.Equal(SafeReason.PERMISSION_REQUIRED, first.Observation.Reason);
        // Unknown stamps CollectedAt when it builds the observation, so this equality shows the
        // timestamp crosses the pipe unchanged.
        Assert.Equal(unknown.Observation!.CollectedAt, first.Observation.CollectedAt);
        var second = await CollectorPipe.Read<CollectorMessage>(client, CancellationToken.None);
        // The known value false must come back as a JSON boolean, and Completed and Stage must
        // keep their positions among the constructor arguments.
        Assert.False(second.Observation!.Value!.GetValue<bool>());
        Assert.True(second.Completed);
        Assert.Equal("DISCOVERY", second.Stage);
        Assert.True(await CollectorPipe.Read<bool>(client, CancellationToken.None));
        await writing;
    }

    [Theory]
    [InlineData("FIREWALL", "firewall.public.enabled", true)]
    [InlineData("ANTIVIRUS", "antivirus.definitions_age_hours", 7.5)]
    [InlineData("FIREWALL", "firewall.service.state", "RUNNING")]
    public async Task PlainValues_ReadBack_PassTheCatalogSchema(string module, string key, object value)
    {
        // A MemoryStream stands in for the pipe. Position is rewound to 0 before reading, so Read
        // starts at the frame's length prefix.
        var stream = new MemoryStream();
        await CollectorPipe.Write(stream, new CollectorMessage(Nonce, module, ObservationCandidate.Known(key, value), false, false), CancellationToken.None);
        stream.Position = 0;
        // Validate is expected not to throw: bool, double and string values built through Known
        // must still fit the catalog schema after the JSON round trip.
        CollectorCatalog.Validate((await CollectorPipe.Read<CollectorMessage>(stream, CancellationToken.None)).Observation!, module);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1024 * 1024 + 1)]
    public async Task Read_RejectsBadLengths(int length)
    {
        // Only the first four bytes, the little-endian length, are set. Both zero and one byte
        // over 1 MiB must be refused with InvalidDataException.
        var frame = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(frame, length);
        await Assert.ThrowsAsync<InvalidDataException>(() => CollectorPipe.Read<bool>(new MemoryStream(frame), CancellationToken.None));
    }

    [Fact]
    public async Task Read_RejectsNullAndTruncatedFrames()
    {
        var stream = new MemoryStream();
        // Writing null is allowed, but reading it back as a request must fail with
        // InvalidDataException.
        await CollectorPipe.Write<CollectorRequest?>(stream, null, CancellationToken.None);
        stream.Position = 0;
        await Assert.ThrowsAsync<InvalidDataException>(() => CollectorPipe.Read<CollectorRequest>(stream, CancellationToken.None));
        var full = new MemoryStream();
        await CollectorPipe.Write(full, new CollectorMessage(Nonce, "WIFI", null, true, false), CancellationToken.None);
        var bytes = full.ToArray();
        // Dropping the last three bytes leaves the payload short, and keeping only two bytes cuts
        // the four-byte length itself. Both cases end in EndOfStreamException rather than a
        // partial result.
        await Assert.ThrowsAsync<EndOfStreamException>(() => CollectorPipe.Read<CollectorMessage>(new MemoryStream(bytes[..^3]), CancellationToken.None));
        await Assert.ThrowsAsync<EndOfStreamException>(() => CollectorPipe.Read<CollectorMessage>(new MemoryStream(bytes[..2]), CancellationToken.None));
    }

    // Takes a frame one byte at a time, so writers that are not kept apart interleave.
    private sealed class TrickleStream : MemoryStream
    {
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            // Task.Yield before each byte hands control to other writers, and the lock only makes
            // a single one-byte append atomic. Any interleaving that CollectorPipe.Write does not
            // prevent therefore shows up in the buffer.
            for (var i = 0; i < buffer.Length; i++) { await Task.Yield(); lock (this) Write(buffer.Span.Slice(i, 1)); }
        }
    }

    [Fact]
    public async Task ConcurrentWriters_NeverInterleaveFrames()
    {
        var stream = new TrickleStream();
        // Fifty writers start at once, each sending its own value from 0 to 49 in
        // access.local_user_count.
        await Task.WhenAll(Enumerable.Range(0, 50).Select(i => Task.Run(() =>
            CollectorPipe.Write(stream, new CollectorMessage(Nonce, "ACCESS", new ObservationCandidate("access.local_user_count", JsonValue.Create(i)), false, false), CancellationToken.None))));
        stream.Position = 0;
        var seen = new List<int>();
        // Reading fifty frames in sequence works only if each frame is contiguous; an interleaved
        // frame would break the length prefix or the JSON.
        for (var i = 0; i < 50; i++) seen.Add((await CollectorPipe.Read<CollectorMessage>(stream, CancellationToken.None)).Observation!.Value!.GetValue<int>());
        // Arrival order is not fixed, so the values are sorted before comparing.
        Assert.Equal(Enumerable.Range(0, 50), seen.Order());
    }

    [Fact]
    public void Valid_AcceptsOnlyWellFormedRequests()
    {
        var network = new NetworkSelection("{A}", "192.168.1.10", 24, true);
        // The cases below trace these rules. The nonce must keep its hex form, and modules and
        // keys must be non-empty and free of duplicates. Each module must be known, and each key
        // must belong to a requested module. NETWORK needs a network selection and must be the
        // only module requested.
        Assert.True(CollectorPipe.Valid(new(Nonce, ["ENDPOINT", "WIFI"], ["endpoint.tpm.present", "wifi.connection"], null)));
        Assert.True(CollectorPipe.Valid(new(Nonce, ["NETWORK"], ["network.devices"], network)));
        Assert.False(CollectorPipe.Valid(null));
        // Swapping the last digit for 'g' is enough to make the request fail.
        Assert.False(CollectorPipe.Valid(new(Nonce[..31] + "g", ["WIFI"], ["wifi.connection"], null)));
        Assert.False(CollectorPipe.Valid(new(Nonce, [], ["wifi.connection"], null)));
        Assert.False(CollectorPipe.Valid(new(Nonce, ["WIFI", "WIFI"], ["wifi.connection"], null)));
        Assert.False(CollectorPipe.Valid(new(Nonce, ["PRINTERS"], ["wifi.connection"], null)));
        Assert.False(CollectorPipe.Valid(new(Nonce, ["WIFI"], [], null)));
        Assert.False(CollectorPipe.Valid(new(Nonce, ["WIFI"], ["wifi.connection", "wifi.connection"], null)));
        Assert.False(CollectorPipe.Valid(new(Nonce, ["WIFI"], ["endpoint.tpm.present"], null)));
        Assert.False(CollectorPipe.Valid(new(Nonce, ["NETWORK"], ["network.devices"], null)));
        Assert.False(CollectorPipe.Valid(new(Nonce, ["NETWORK", "WIFI"], ["network.devices", "wifi.connection"], network)));
    }
}
