/*
 * Answers gRPC query calls by passing each request to an ICommonLinqDatasetBuilderService and
 * turning the built result into protobuf messages. The three unary methods gather every item into
 * one response that carries a Status and Title: 200/OK by default and 500 with the exception type
 * name when anything throws. The two list methods also return 400 when the result is not an
 * IQueryable. The two streaming methods write each item to the response stream as it is read and
 * have no error handling of their own. Every method reads queries through ToAsyncEnumerable and
 * packs items with CommonLinqWrappedAny.Pack.
 */
using BuildingBlocks.CommonLinq.Abstractions;
using BuildingBlocks.CommonLinq.Contracts;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BuildingBlocks.CommonLinq.GrpcServer;

/// <summary>
/// Represents the server-side implementation of the Common LINQ gRPC service, responsible for processing query
/// requests and returning results in multiple formats.
/// </summary>
/// <remarks>This service enables dynamic querying of LINQ results via gRPC, supporting various output formats
/// including standard gRPC Any, wrapped Any with status information, and streaming responses. It is typically used to
/// expose LINQ query capabilities over a network using gRPC protocols.</remarks>
public partial class CommonLinqQueryServiceServer(
    ILogger<CommonLinqQueryServiceServer> logger,
    ICommonLinqDatasetBuilderService contextFactory,
    MapsterMapper.IMapper mapper)
    : CommonLinqQueryService.CommonLinqQueryServiceBase
{
    /// <summary>
    /// Null dependencies fail when the server is constructed, not on the first call that uses them.
    /// </summary>
    protected readonly ILogger<CommonLinqQueryServiceServer> _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    protected readonly ICommonLinqDatasetBuilderService _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
    protected readonly MapsterMapper.IMapper _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));

    /// <summary>
    /// Failures are reported inside the response message rather than as a gRPC error status, so the
    /// call itself completes normally with a filled-in Status and Title.
    /// </summary>
    public override async Task<CommonLinqWrappedAnyListResMessage> GetWrappedAnyList(CommonLinqQueryRequest request, Grpc.Core.ServerCallContext context)
    {
        var res = new CommonLinqWrappedAnyListResMessage
        {
            Status = 200,
            Title = "OK"
        };

        try
        {
            var result = await _contextFactory.BuildAsync(request, context.CancellationToken);

            if (result is IQueryable query)
            {
                // Data is created only for queryable results, so a 400 response leaves it unset.
                res.Data = new CommonLinqWrappedAnyList();

                await foreach (var item in ToAsyncEnumerable(query, context.CancellationToken).ConfigureAwait(false))
                {
                    // A cancelled call throws OperationCanceledException here, which the catch
                    // below turns into status 500 with that type name as the Title.
                    context.CancellationToken.ThrowIfCancellationRequested();
                    res.Data.Items.Add(CommonLinqWrappedAny.Pack(item));
                }
            }
            else
            {
                res.Status = 400;
                res.Title = $"{result?.GetType().Name} result is not a list";
                Log_ResultNotQueryable(result?.GetType().Name);
            }
        }
        catch (Exception ex)
        {
            res.Title = ex.GetType().Name;
            res.Status = 500;
            // Any exception type with an Errors property of type IDictionary<string, string[]> has
            // its entries copied, each value list joined; for example, Name → ["required", "too
            // short"] becomes Name → "required, too short".
            var errorsProp = ex.GetType().GetProperty("Errors");
            if (errorsProp?.GetValue(ex) is IDictionary<string, string[]> serviceErrors)
            {
                foreach (var kvp in serviceErrors)
                    res.Errors.TryAdd(kvp.Key, string.Join(", ", kvp.Value));
            }
        }

        return res;

    }
    /// <summary>
    /// Same flow as GetWrappedAnyList, but each item is sent as a plain Any instead of a wrapper.
    /// </summary>
    public override async Task<CommonLinqAnyListResMessage> GetAnyList(CommonLinqQueryRequest request, Grpc.Core.ServerCallContext context)
    {
        var res = new CommonLinqAnyListResMessage
        {
            Status = 200,
            Title = "OK"
        };

        try
        {
            var result = await _contextFactory.BuildAsync(request, context.CancellationToken);

            if (result is IQueryable query)
            {
                res.Data = new CommonLinqAnyList();
                await foreach (var item in ToAsyncEnumerable(query, context.CancellationToken).ConfigureAwait(false))
                {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    var wrapped = CommonLinqWrappedAny.Pack(item);
                    // A JSON-holding wrapper is packed whole into an Any, so the client must
                    // unpack a CommonLinqWrappedAny. Otherwise the wrapper's inner Value is sent
                    // directly.
                    res.Data.Items.Add(wrapped.IsJson ? Any.Pack(wrapped) : wrapped.Value);
                }
            }
            else
            {
                res.Status = 400;
                res.Title = $"{result?.GetType().Name} result is not a list";
                Log_ResultNotQueryable(result?.GetType().Name);
            }
        }
        catch (Exception ex)
        {
            res.Title = ex.GetType().Name;
            res.Status = 500;
            var errorsProp = ex.GetType().GetProperty("Errors");
            if (errorsProp?.GetValue(ex) is IDictionary<string, string[]> serviceErrors)
            {
                foreach (var kvp in serviceErrors)
                    res.Errors.TryAdd(kvp.Key, string.Join(", ", kvp.Value));
            }
        }

        return res;
    }
    /// <summary>
    /// Returns one wrapped value. A queryable becomes a single packed list, and any other result is
    /// packed as it is, so this method never reports 400.
    /// </summary>
    public override async Task<CommonLinqWrappedAnyResMessage> GetWrappedAny(CommonLinqQueryRequest request, Grpc.Core.ServerCallContext context)
    {
        var res = new CommonLinqWrappedAnyResMessage
        {
            Status = 200,
            Title = "OK"
        };

        try
        {
            var result = await _contextFactory.BuildAsync(request, context.CancellationToken);

            if (result is IQueryable query)
            {
                var items = new Google.Protobuf.Collections.RepeatedField<CommonLinqWrappedAny>();

                // This loop has no per-item ThrowIfCancellationRequested. Cancellation relies on
                // the token passed to ToAsyncEnumerable.
                await foreach (var item in ToAsyncEnumerable(query, context.CancellationToken).ConfigureAwait(false))
                    items.Add(CommonLinqWrappedAny.Pack(item));

                res.Data = CommonLinqWrappedAny.Pack(items);

                // Returning here skips the line below, which would otherwise pack the query object
                // itself.
                return res;
            }

            res.Data = CommonLinqWrappedAny.Pack(result);
        }
        catch (Exception ex)
        {
            res.Title = ex.GetType().Name;
            res.Status = 500;
            var errorsProp = ex.GetType().GetProperty("Errors");
            if (errorsProp?.GetValue(ex) is IDictionary<string, string[]> serviceErrors)
            {
                foreach (var kvp in serviceErrors)
                    res.Errors.TryAdd(kvp.Key, string.Join(", ", kvp.Value));
            }
        }

        return res;
    }

    /// <summary>
    /// These partial methods are filled in by the LoggerMessage source generator, which is why the
    /// class is declared partial.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Information, Message = "StreamGetAll started for dataset {Dataset}")]
    protected partial void Log_StreamGetAll_Handling(string? Dataset);

    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Information, Message = "StreamGetAll ends for dataset {Dataset}")]
    protected partial void Log_StreamGetAll_Ends(string? Dataset);

    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "BuildAsync returned {ResultType}, but expected IQueryable")]
    protected partial void Log_ResultNotQueryable(string? ResultType);
    /// <summary>
    /// Exceptions, including cancellation, are not caught here and surface to the gRPC runtime as a
    /// failed call. A non-queryable result only logs a warning and ends the stream with no items.
    /// </summary>
    public override async Task GetStreamAny(CommonLinqQueryRequest request, Grpc.Core.IServerStreamWriter<global::Google.Protobuf.WellKnownTypes.Any> responseStream, Grpc.Core.ServerCallContext context)
    {
        Log_StreamGetAll_Handling(request.DatasetOptions.OutputDatasetId);

        var result = await _contextFactory.BuildAsync(request, context.CancellationToken).ConfigureAwait(false);

        if (result is IQueryable query)
        {
            await foreach (var item in ToAsyncEnumerable(query, context.CancellationToken).ConfigureAwait(false))
            {
                context.CancellationToken.ThrowIfCancellationRequested();

                var wrapped = CommonLinqWrappedAny.Pack(item);
                // Uses the same unwrapping rule as GetAnyList, so clients of both methods see
                // identical item shapes.
                await responseStream.WriteAsync(wrapped.IsJson ? Any.Pack(wrapped) : wrapped.Value).ConfigureAwait(false);
            }
        }
        else
        {
            Log_ResultNotQueryable(result?.GetType().Name);
        }

        Log_StreamGetAll_Ends(request.DatasetOptions.OutputDatasetId);
    }
    /// <summary>
    /// Streams the CommonLinqWrappedAny wrappers themselves, letting the client read IsJson per
    /// item.
    /// </summary>
    public override async Task GetStreamWrappedAny(CommonLinqQueryRequest request, Grpc.Core.IServerStreamWriter<CommonLinqWrappedAny> responseStream, Grpc.Core.ServerCallContext context)
    {
        Log_StreamGetAll_Handling(request.DatasetOptions.OutputDatasetId);

        var result = await _contextFactory.BuildAsync(request, context.CancellationToken).ConfigureAwait(false);

        if (result is IQueryable query)
        {
            await foreach (var item in ToAsyncEnumerable(query, context.CancellationToken).ConfigureAwait(false))
            {
                context.CancellationToken.ThrowIfCancellationRequested();

                await responseStream.WriteAsync(CommonLinqWrappedAny.Pack(item)).ConfigureAwait(false);
            }
        }
        else
        {
            Log_ResultNotQueryable(result?.GetType().Name);
        }

        Log_StreamGetAll_Ends(request.DatasetOptions.OutputDatasetId);
    }

    /// <summary>
    /// EnumeratorCancellation links the token given here with any token passed later through
    /// WithCancellation. Through interface covariance, a query over a reference type whose provider
    /// implements IAsyncEnumerable&lt;T&gt; matches IAsyncEnumerable&lt;object&gt;. Queries over
    /// value types such as int never match and take the synchronous path.
    /// </summary>
    private static async IAsyncEnumerable<object> ToAsyncEnumerable(IQueryable query, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (query is IAsyncEnumerable<object> asyncEnumerable)
        {
            await foreach (var item in asyncEnumerable.WithCancellation(cancellationToken))
                yield return item;
        }
        else
        {
            // Each MoveNext here runs the provider synchronously and blocks the thread while it
            // fetches the next row.
            foreach (var item in query)
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return item;
                // Without this yield, the synchronous path would never return control to the
                // caller's scheduler between items, and the whole enumeration would run inside one
                // continuation.
                await Task.Yield(); // let consumer process the item
            }
        }
    }
}
