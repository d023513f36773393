/*
 * Drives the running server through the shared fixture, which IClassFixture creates once for all
 * tests in the class. The tests check HTML directory listings, file downloads with their bytes,
 * length and media type, and 403 for paths that escape storage. They also check 404 for absent
 * paths, and that every link in a listing opens the right entry when resolved as a browser would.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

public class ServerTests : IClassFixture<ServerFixture>
{
    private const string Url = "http://localhost:8080"; // the port Program names
    private readonly ServerFixture server;

    public ServerTests(ServerFixture server)
    {
        this.server = server;
    }

    /// <summary>
    /// The path is appended raw to the base URL, so a test can send doubled or encoded slashes
    /// unchanged.
    /// </summary>
    private Task<HttpResponseMessage> Get(string path)
    {
        return server.Client.GetAsync(Url + path); // sent as written: HttpClient keeps '//' and '%2f'
    }

    [Fact]
    public async Task RootListingNamesEntriesWithoutParentLink()
    {
        HttpResponseMessage response = await Get("/");
        string page = await response.Content.ReadAsStringAsync();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);
        Assert.Contains("a.txt", page);
        Assert.Contains(">sub</a>", page);
        Assert.DoesNotContain("Parent Directory", page);
    }

    [Fact]
    public async Task SubfolderListingNamesEntriesWithParentLink()
    {
        string page = await (await Get("/sub")).Content.ReadAsStringAsync();

        Assert.Contains("b.json", page);
        Assert.Contains(">inner</a>", page);
        Assert.Contains("Parent Directory", page);
        Assert.Contains(">" + WebUtility.HtmlEncode(ServerFixture.OddName) + "</a>", page);
        Assert.DoesNotContain("<draft>", page);
    }

    [Theory]
    [InlineData("/sub/b.json", "application/json")]
    [InlineData("/a.txt", "text/plain")]
    [InlineData("/sub/inner/c.unknownext", "application/octet-stream")]
    public async Task FileDownloadAnswersBytesWithLengthAndType(string path, string mimeType)
    {
        HttpResponseMessage response = await Get(path);
        // Substring(1) drops the leading '/', because Path.Combine would otherwise treat "/a.txt"
        // as rooted and ignore StorageDirectory.
        byte[] expected = File.ReadAllBytes(Path.Combine(server.StorageDirectory, path.Substring(1)));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(expected, await response.Content.ReadAsByteArrayAsync());
        Assert.Equal(expected.Length, response.Content.Headers.ContentLength);
        Assert.Equal(mimeType, response.Content.Headers.ContentType.MediaType);
    }

    /// <summary>
    /// One case uses a doubled slash and the other encoded "../" separators. Both must be refused
    /// with 403 rather than answered or reported missing.
    /// </summary>
    [Theory]
    [InlineData("//etc/passwd")]
    [InlineData("/..%2f..%2fetc/passwd")]
    public async Task PathOutsideStorageIsForbidden(string path)
    {
        Assert.Equal(HttpStatusCode.Forbidden, (await Get(path)).StatusCode);
    }

    [Fact]
    public async Task MissingPathIsNotFound()
    {
        Assert.Equal(HttpStatusCode.NotFound, (await Get("/nope")).StatusCode);
    }

    [Fact]
    public async Task ListingLinksOpenTheirEntriesAsABrowserResolvesThem()
    {
        Uri pageUri = new Uri(Url + "/sub");
        // The pattern only captures single-quoted href values, so it depends on the listing
        // quoting links that way.
        MatchCollection links = Regex.Matches(await server.Client.GetStringAsync(pageUri), "href='([^']*)'");
        string[] answers = new string[links.Count];
        for (int i = 0; i < links.Count; i++)
        {
            // Resolution follows browser rules. From "/sub", which has no trailing slash, a bare
            // "b.json" would resolve to "/b.json", so links must carry the folder in their path.
            Uri target = new Uri(pageUri, links[i].Groups[1].Value);
            // A link beginning with "//" would resolve to another host, which this assertion
            // rejects.
            Assert.Equal("localhost:8080", target.Authority);
            answers[i] = await server.Client.GetStringAsync(target);
        }

        // Parent Directory first; the subfolders and the files follow in the file system's order
        Assert.Equal(5, answers.Length);
        // There are five links: the parent, "inner", the odd folder, "b.json" and the odd ".txt"
        // file. The parent link must lead back to the root listing.
        Assert.Contains(">sub</a>", answers[0]);
        Assert.DoesNotContain("Parent Directory", answers[0]);
        Assert.Contains(answers, answer => answer.Contains("c.unknownext"));
        // The odd folder's own page shows its encoded name inside an h2 heading.
        Assert.Contains(answers, answer => answer.Contains(WebUtility.HtmlEncode(ServerFixture.OddName) + "</h2>"));
        Assert.DoesNotContain(answers, answer => answer.Contains("<draft>"));
        // The JSON file's text must equal one whole answer, and "odd" is the full content of the
        // odd-named file.
        Assert.Contains(File.ReadAllText(Path.Combine(server.StorageDirectory, "sub", "b.json")), answers);
        Assert.Contains("odd", answers);
    }
}
