using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

public class ServerTests : IClassFixture<ServerFixture>
{
    private readonly ServerFixture server;

    public ServerTests(ServerFixture server)
    {
        this.server = server;
    }

    [Fact]
    public async Task RootListingNamesEntriesWithoutParentLink()
    {
        HttpResponseMessage response = await server.Client.GetAsync(server.BaseUri);
        string page = await response.Content.ReadAsStringAsync();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);
        Assert.Contains("a.txt", page);
        Assert.Contains(">sub</a>", page);
        Assert.DoesNotContain("Parent Directory", page);
    }
}
