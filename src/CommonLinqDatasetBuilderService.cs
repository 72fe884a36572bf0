using BuildingBlocks.CommonLinq.Abstractions;
using BuildingBlocks.CommonLinq.Contracts;
using Microsoft.Extensions.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BuildingBlocks.CommonLinq.GrpcServer;

/// <summary>
/// Builds datasets from the configuration section <c>Datasets:{OutputDatasetId}</c>: a section with children
/// is a list of the children's values in order, a section with a plain value is that value, and a missing
/// section is null.
/// </summary>
public class CommonLinqDatasetBuilderService(IConfiguration configuration) : ICommonLinqDatasetBuilderService
{
    public Task<object?> BuildAsync(CommonLinqQueryRequest request, CancellationToken cancellationToken = default)
    {
        var section = configuration.GetSection($"Datasets:{request.DatasetOptions.OutputDatasetId}");
        var children = section.GetChildren().ToList();

        return Task.FromResult<object?>(children.Count > 0 ? children.Select(child => child.Value).AsQueryable() : section.Value);
    }
}
