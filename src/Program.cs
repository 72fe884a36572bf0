/*
 * Hosts the gRPC query service, registering one shared Mapster mapper and a singleton dataset
 * builder that the query service server can resolve.
 */
using BuildingBlocks.CommonLinq.Abstractions;
using BuildingBlocks.CommonLinq.GrpcServer;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddGrpc();
builder.Services.AddSingleton<MapsterMapper.IMapper>(new MapsterMapper.Mapper());
builder.Services.AddSingleton<ICommonLinqDatasetBuilderService, CommonLinqDatasetBuilderService>();

var app = builder.Build();
app.MapGrpcService<CommonLinqQueryServiceServer>();
app.Run();
