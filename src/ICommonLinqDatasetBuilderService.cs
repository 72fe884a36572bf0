using BuildingBlocks.CommonLinq.Contracts;
using System.Threading;
using System.Threading.Tasks;

namespace BuildingBlocks.CommonLinq.Abstractions;

/// <summary>
/// Builds the dataset a query request names: an <see cref="System.Linq.IQueryable"/> for a list, else a single
/// value or null.
/// </summary>
public interface ICommonLinqDatasetBuilderService
{
    Task<object?> BuildAsync(CommonLinqQueryRequest request, CancellationToken cancellationToken = default);
}
