/*
 * Checks each pagination style of PaginatedClient against one handler that serves ids 1 to 45 in
 * pages of 20 by default. Each test compares the result with the full ordered list and counts
 * requests to show how many pages were fetched. A failed later page must raise an error rather
 * than quietly end the sequence.
 */
using System.Net;
using System.Text.Json;
using Lorvivio.Connector.Pagination;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvivio.Connector.Tests;

public class PaginationTests
{
    public record Item(int Id);

    private static readonly int[] AllIds = Enumerable.Range(1, 45).ToArray();

    // Serves items 1 to 45 by page, offset, cursor or start index, as a root array with a Link
    // header, as {"data", "next_cursor"} under /cursor, or as {"results", "next"} under /next.
    private static Task Serve(HttpListenerContext c)
    {
        var q = c.Request.QueryString;
        var size = int.Parse(q["per_page"] ?? q["limit"] ?? "20");
        // The handler adds both kinds of position. For example, page=2 with a size of 20 gives 0 +
        // 20 = 20, and offset=40 gives 40.
        var start = int.Parse(q["offset"] ?? q["cursor"] ?? q["start"] ?? "0")
            + (int.Parse(q["page"] ?? "1") - 1) * size;
        var items = AllIds.Skip(start).Take(size).Select(id => new Item(id));
        // On the last page, 40 + 20 = 60 is not below 45, so there is no Link header and the
        // cursor and next are null.
        var more = start + size < AllIds.Length;
        var path = c.Request.Url!.AbsolutePath;
        // The next URL uses start and per_page, which this handler reads again, so following it
        // continues from the right item.
        var next = $"http://{c.Request.Url.Authority}{path}?start={start + size}&per_page={size}";
        if (more)
            c.Response.AddHeader("Link", $"<{next}>; rel=\"next\"");
        object body = path switch
        {
            "/cursor" => new { data = items, next_cursor = more ? $"{start + size}" : null },
            "/next" => new { results = items, next = more ? next : null },
            _ => items
        };
        return LoopbackServer.WriteAsync(c, JsonSerializer.Serialize(body, JsonSerializerOptions.Web));
    }

    private static PaginatedClient Client(LoopbackServer server)
    {
        var services = new ServiceCollection();
        services.AddHttpClient("api", c => c.BaseAddress = new Uri(server.Url));
        services.AddPagination();
        return services.BuildServiceProvider().GetRequiredService<IPaginatedClientFactory>().Create("api");
    }

    [Fact]
    public async Task EachStyleReturnsAllItemsInOrder()
    {
        using var server = new LoopbackServer(Serve);
        var client = Client(server);

        Assert.Equal(AllIds, await client.GetAllAsync<Item>("pages").Select(i => i.Id).ToArrayAsync());
        Assert.Equal(AllIds, await client.GetAllWithOffsetAsync<Item>("offset").Select(i => i.Id).ToArrayAsync());
        Assert.Equal(AllIds, await client.GetAllWithLinkHeaderAsync<Item>("link", 20).Select(i => i.Id).ToArrayAsync());
        Assert.Equal(AllIds, await client.GetAllWithNextUrlAsync<Item>("next").Select(i => i.Id).ToArrayAsync());
        // Four styles at three pages each (20, 20 and 5 items) make 12 requests, which holds when
        // every style stops at the short page.
        Assert.Equal(12, server.Requests);
    }

    [Fact]
    public async Task FailedLaterPageIsAnErrorNotTheEnd()
    {
        using var server = new LoopbackServer(c =>
            c.Request.QueryString["page"] == "2" ? LoopbackServer.WriteAsync(c, "down", 503) : Serve(c));

        await Assert.ThrowsAsync<HttpRequestException>(
            () => Client(server).GetAllAsync<Item>("pages").ToArrayAsync().AsTask());
        Assert.Equal(2, server.Requests);
    }

    [Fact]
    public async Task CursorHelperPagesUntilTheCursorIsMissing()
    {
        using var server = new LoopbackServer(Serve);

        var ids = await Client(server).GetAllWithCursorAsync<Item>("cursor").Select(i => i.Id).ToArrayAsync();

        Assert.Equal(AllIds, ids);
        // The cursors run "20", then "40", then null, which makes three requests.
        Assert.Equal(3, server.Requests);
    }

    [Fact]
    public async Task EmptyPageTerminationStopsAtTheFirstEmptyPage()
    {
        using var server = new LoopbackServer(Serve);
        var options = new PaginationOptions { Style = PaginationStyle.EmptyPageTermination, DefaultPageSize = 20 };

        var ids = await Client(server).GetAllAsync<Item>("pages", options).Select(i => i.Id).ToArrayAsync();

        Assert.Equal(AllIds, ids);
        // Stopping only at an empty page adds a fourth request, starting at item 60, after the
        // pages of 20, 20 and 5.
        Assert.Equal(4, server.Requests);
    }
}
