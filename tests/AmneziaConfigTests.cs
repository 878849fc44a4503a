using VelraRel.Core;
using Xunit;

namespace VelraRel.Tests;

public class AmneziaConfigTests
{
	[Theory]
	[InlineData("[Interface]\nMTU = 1200\n[Peer]", "[Interface]\nMTU = 1280\n[Peer]")]
	[InlineData("[Interface]\r\nMTU = много\r\n", "[Interface]\nMTU = 1280\n")]
	[InlineData("[Interface]\nPrivateKey = k\n[Peer]\nMTU = 1000", "[Interface]\nMTU = 1280\nPrivateKey = k\n[Peer]\nMTU = 1000")]
	[InlineData("[Interface]\nMTU = 1420", "[Interface]\nMTU = 1420")]
	[InlineData("PrivateKey = k\r\nMTU = 1000", "PrivateKey = k\r\nMTU = 1000")]
	public void NormalizeMtu(string conf, string expected) =>
		Assert.Equal(expected, AmneziaConfig.NormalizeMtu(conf));
}
