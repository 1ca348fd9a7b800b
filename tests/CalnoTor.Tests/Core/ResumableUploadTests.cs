using CalnoTor.Core.Chamado;
using Xunit;

namespace CalnoTor.Tests.Core;

public sealed class ResumableUploadTests
{
    [Fact]
    public void ChunksWalkTheFileAndHeadersDescribeThem()
    {
        long total = ResumableUpload.ChunkSize + 10;

        Assert.Equal(ResumableUpload.ChunkSize, ResumableUpload.NextChunkLength(0, total));
        Assert.Equal(10, ResumableUpload.NextChunkLength(ResumableUpload.ChunkSize, total));
        Assert.Equal("bytes 8388608-8388617/8388618", ResumableUpload.ChunkContentRange(ResumableUpload.ChunkSize, 10, total));
        Assert.Equal("bytes */8388618", ResumableUpload.StatusContentRange(total));
    }

    [Fact]
    public void ChunkPastTheEndIsRefused()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => ResumableUpload.ChunkContentRange(5, 6, 10));
        Assert.Throws<ArgumentOutOfRangeException>(() => ResumableUpload.ChunkContentRange(0, 0, 10));
    }

    [Fact]
    public void PersistedBytesComeFromTheRangeHeader()
    {
        Assert.Equal(262144, ResumableUpload.ParsePersistedBytes("bytes=0-262143"));
        Assert.Equal(0, ResumableUpload.ParsePersistedBytes(null));
        Assert.Throws<FormatException>(() => ResumableUpload.ParsePersistedBytes("items=0-5"));
    }
}
