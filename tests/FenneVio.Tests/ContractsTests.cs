using System.Buffers.Binary;
using System.Text;
using FenneVio.Contracts;

namespace FenneVio.Tests;

public class FramingTests
{
    [Fact]
    public async Task RequestRoundTripsThroughAFrame()
    {
        using var stream = new MemoryStream();
        await Framing.WriteAsync(stream, new Request { Operation = "preview", Url = "https://example.com/s" }, CancellationToken.None);
        stream.Position = 0;
        var read = await Framing.ReadAsync<Request>(stream, CancellationToken.None);
        Assert.Equal("preview", read!.Operation);
        Assert.Equal("https://example.com/s", read.Url);
    }

    [Theory]
    [InlineData("{\"operation\":\"a\",\"operation\":\"b\"}", "IPC_DUPLICATE")]
    [InlineData("[1]", "IPC_JSON")]
    public async Task MalformedBodiesAreRefused(string json, string code)
    {
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Framing.ReadAsync<Request>(Frame(Encoding.UTF8.GetBytes(json), null), CancellationToken.None));
        Assert.Equal(code, error.Message);
    }

    [Fact]
    public async Task OversizeLengthIsRefusedBeforeTheBodyIsRead()
    {
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Framing.ReadAsync<Request>(Frame([], 100), CancellationToken.None, 64));
        Assert.Equal("IPC_SIZE", error.Message);
    }

    private static MemoryStream Frame(byte[] body, int? length)
    {
        var bytes = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, length ?? body.Length);
        body.CopyTo(bytes, 4);
        return new MemoryStream(bytes);
    }
}
