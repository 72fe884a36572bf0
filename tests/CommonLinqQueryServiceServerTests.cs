/*
 * Each test starts the program in memory, reaches it over a gRPC channel and checks how every call
 * shapes a dataset result. Configuration supplies a list dataset and a scalar dataset. Some tests
 * swap in a stub builder to feed protobuf messages or throw. Results are compared as JSON text or
 * as unpacked messages.
 */
using BuildingBlocks.CommonLinq.Abstractions;
using BuildingBlocks.CommonLinq.Contracts;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BuildingBlocks.CommonLinq.GrpcServer.Tests;

public class CommonLinqQueryServiceServerTests
{
    /// <summary>
    /// Only the output dataset id is set, so the id alone decides which dataset the builder
    /// produces.
    /// </summary>
    private static CommonLinqQueryRequest Request(string datasetId) =>
        new() { DatasetOptions = new CommonLinqDatasetOptions { OutputDatasetId = datasetId } };

    /// <summary>
    /// Non-message items come back as JSON text inside a StringValue, so "apple" reads as
    /// "\"apple\"", quotes included.
    /// </summary>
    private static string Json(Any value) => value.Unpack<StringValue>().Value;

    /// <summary>
    /// Starts the program with the datasets fruits (apple, pear) and answer (42), and replaces its dataset
    /// builder when one is given.
    /// </summary>
    private static CommonLinqQueryService.CommonLinqQueryServiceClient Client(ICommonLinqDatasetBuilderService? builder = null)
    {
        // Every call builds a new factory, so each client talks to its own host with its own
        // services.
        var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(host =>
        {
            // Indexed keys 0 and 1 under fruits form a two-item list; answer is one plain value,
            // which configuration holds as the string "42" rather than a number.
            host.UseSetting("Datasets:fruits:0", "apple");
            host.UseSetting("Datasets:fruits:1", "pear");
            host.UseSetting("Datasets:answer", "42");
            // Test services are applied after the program's own registrations, so this singleton
            // is the builder that gets resolved.
            if (builder is not null)
                host.ConfigureTestServices(services => services.AddSingleton(builder));
        });
        // The channel sends requests through the test server's in-memory handler instead of a
        // network socket.
        var channel = GrpcChannel.ForAddress(factory.Server.BaseAddress, new GrpcChannelOptions { HttpHandler = factory.Server.CreateHandler() });
        return new CommonLinqQueryService.CommonLinqQueryServiceClient(channel);
    }

    [Fact]
    public async Task GetWrappedAnyList_returns_one_wrapper_per_item()
    {
        var res = await Client().GetWrappedAnyListAsync(Request("fruits"));

        Assert.Equal((200, "OK"), (res.Status, res.Title));
        Assert.All(res.Data.Items, item => Assert.True(item.IsJson));
        Assert.Equal(["\"apple\"", "\"pear\""], res.Data.Items.Select(item => Json(item.Value)));
    }

    [Fact]
    public async Task GetAnyList_returns_one_any_per_item()
    {
        var res = await Client().GetAnyListAsync(Request("fruits"));

        Assert.Equal((200, "OK"), (res.Status, res.Title));
        Assert.Equal(["\"apple\"", "\"pear\""], res.Data.Items.Select(item => Json(item.Unpack<CommonLinqWrappedAny>().Value)));
    }

    [Fact]
    public async Task GetWrappedAny_packs_the_whole_list_in_one_wrapper()
    {
        var res = await Client().GetWrappedAnyAsync(Request("fruits"));

        Assert.Equal((200, "OK"), (res.Status, res.Title));
        // Here the whole list is packed as one CommonLinqWrappedAnyList message, so the outer
        // wrapper is not JSON.
        Assert.False(res.Data.IsJson);
        var list = res.Data.Value.Unpack<CommonLinqWrappedAnyList>();
        Assert.Equal(["\"apple\"", "\"pear\""], list.Items.Select(item => Json(item.Value)));
    }

    [Fact]
    public async Task GetStreamAny_streams_one_any_per_item()
    {
        var items = await Client().GetStreamAny(Request("fruits")).ResponseStream.ReadAllAsync().ToListAsync();

        Assert.Equal(["\"apple\"", "\"pear\""], items.Select(item => Json(item.Unpack<CommonLinqWrappedAny>().Value)));
    }

    [Fact]
    public async Task GetStreamWrappedAny_streams_one_wrapper_per_item()
    {
        var items = await Client().GetStreamWrappedAny(Request("fruits")).ResponseStream.ReadAllAsync().ToListAsync();

        Assert.Equal(["\"apple\"", "\"pear\""], items.Select(item => Json(item.Value)));
    }

    [Fact]
    public async Task Message_items_are_packed_as_themselves()
    {
        // The stub returns protobuf messages, which every call packs directly into Any instead of
        // turning them into JSON.
        var client = Client(new Builder(() => new[] { new Int32Value { Value = 1 }, new Int32Value { Value = 2 } }.AsQueryable()));

        var wrapped = await client.GetWrappedAnyListAsync(Request("numbers"));
        var anyList = await client.GetAnyListAsync(Request("numbers"));
        var streamed = await client.GetStreamAny(Request("numbers")).ResponseStream.ReadAllAsync().ToListAsync();

        // IsJson is false because each item is already a message; the test compares it with the
        // true seen for strings.
        Assert.All(wrapped.Data.Items, item => Assert.False(item.IsJson));
        Assert.Equal([1, 2], wrapped.Data.Items.Select(item => item.Value.Unpack<Int32Value>().Value));
        Assert.Equal([1, 2], anyList.Data.Items.Select(item => item.Unpack<Int32Value>().Value));
        Assert.Equal([1, 2], streamed.Select(item => item.Unpack<Int32Value>().Value));
    }

    /// <summary>
    /// answer yields a String and unknown a null, which has an empty type name. The list calls
    /// answer 400, GetWrappedAny still answers 200 with the JSON of the value, and both streams
    /// just end with no items.
    /// </summary>
    [Theory]
    [InlineData("answer", "String", "\"42\"")]
    [InlineData("unknown", "", "null")]
    public async Task A_result_that_is_not_a_list_is_refused_by_the_list_calls(string datasetId, string typeName, string json)
    {
        var client = Client();

        var wrappedList = await client.GetWrappedAnyListAsync(Request(datasetId));
        var anyList = await client.GetAnyListAsync(Request(datasetId));
        var wrapped = await client.GetWrappedAnyAsync(Request(datasetId));
        var streamed = await client.GetStreamAny(Request(datasetId)).ResponseStream.ReadAllAsync().ToListAsync();
        var streamedWrapped = await client.GetStreamWrappedAny(Request(datasetId)).ResponseStream.ReadAllAsync().ToListAsync();

        Assert.Equal((400, $"{typeName} result is not a list"), (wrappedList.Status, wrappedList.Title));
        Assert.Equal((400, $"{typeName} result is not a list"), (anyList.Status, anyList.Title));
        Assert.Equal((200, json), (wrapped.Status, Json(wrapped.Data.Value)));
        Assert.Empty(streamed);
        Assert.Empty(streamedWrapped);
    }

    [Fact]
    public async Task An_exception_is_reported_with_its_type_and_errors()
    {
        // The stub throws when the dataset is built, so each call meets the failure before any
        // item exists.
        var client = Client(new Builder(() => throw new ValidationException(new Dictionary<string, string[]> { ["name"] = ["required", "too long"] })));

        var wrappedList = await client.GetWrappedAnyListAsync(Request("fruits"));
        var anyList = await client.GetAnyListAsync(Request("fruits"));
        var wrapped = await client.GetWrappedAnyAsync(Request("fruits"));

        foreach (var (status, title, errors) in new[] { (wrappedList.Status, wrappedList.Title, wrappedList.Errors), (anyList.Status, anyList.Title, anyList.Errors), (wrapped.Status, wrapped.Title, wrapped.Errors) })
        {
            // The unary calls report 500 with the exception's type name as title and each error
            // list joined by ", ", so ["required", "too long"] becomes "required, too long".
            Assert.Equal((500, nameof(ValidationException)), (status, title));
            Assert.Equal("required, too long", errors["name"]);
        }
        // The streaming call surfaces the failure as an RpcException instead; AsTask converts the
        // ValueTask that ThrowsAsync cannot take.
        await Assert.ThrowsAsync<RpcException>(() => client.GetStreamWrappedAny(Request("fruits")).ResponseStream.ReadAllAsync().ToListAsync().AsTask());
    }

    private sealed class Builder(Func<object?> build) : ICommonLinqDatasetBuilderService
    {
        /// <summary>
        /// build runs synchronously, so a throwing delegate throws out of BuildAsync itself rather
        /// than returning a faulted task.
        /// </summary>
        public Task<object?> BuildAsync(CommonLinqQueryRequest request, CancellationToken cancellationToken = default) => Task.FromResult(build());
    }

    private sealed class ValidationException(IDictionary<string, string[]> errors) : Exception
    {
        /// <summary>
        /// The test expects these per-field messages to appear in the response's Errors map.
        /// </summary>
        public IDictionary<string, string[]> Errors { get; } = errors;
    }
}
