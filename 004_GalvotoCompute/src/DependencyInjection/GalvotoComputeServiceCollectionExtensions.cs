using Galvoto.Compute.Configuration;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Pipeline.Evaluators;
using Galvoto.Compute.Placement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Galvoto.Compute.DependencyInjection;

/// <summary>
/// Registers the compute services the pack resolves. The stores ConfigService needs
/// (ITagMappingLocator, ITagMappingConfigurationReader, IGlobalGalvotoSettingsStore and the
/// IProfileStore&lt;T&gt; of each profile kind) are the pack's own and registered by it.
/// </summary>
public static class GalvotoComputeServiceCollectionExtensions
{
    public static IServiceCollection AddGalvotoCompute(this IServiceCollection services)
    {
        Guard.ThrowIfNull(services);

        services.TryAddSingleton<IConfigService, ConfigService>();
        services.TryAddSingleton<ICustomDataBuilder, CustomDataBuilder>();

        // TriggerRuleEngine keys its evaluators by group, one per group. The accessory evaluator
        // serves both accessory groups.
        services.AddSingleton<IGroupEvaluator, DuctGroupEvaluator>();
        services.AddSingleton<IGroupEvaluator, FlexDuctGroupEvaluator>();
        services.AddSingleton<IGroupEvaluator, DuctFittingGroupEvaluator>();
        services.AddSingleton<IGroupEvaluator, FabricationDuctFittingGroupEvaluator>();
        services.AddSingleton<IGroupEvaluator>(_ => new DuctAccessoryGroupEvaluator(ElementGroup.DuctAccessory));
        services.AddSingleton<IGroupEvaluator>(_ => new DuctAccessoryGroupEvaluator(ElementGroup.FabricationDuctAccessory));
        services.AddSingleton<IGroupEvaluator, AirTerminalGroupEvaluator>();
        services.AddSingleton<IGroupEvaluator, MechanicalEquipmentGroupEvaluator>();
        services.AddSingleton<IGroupEvaluator, GenericModelGroupEvaluator>();
        services.AddSingleton<IGroupEvaluator, PipeGroupEvaluator>();
        services.AddSingleton<IGroupEvaluator, PipeFittingGroupEvaluator>();
        services.AddSingleton<IGroupEvaluator, PipeAccessoryGroupEvaluator>();
        services.TryAddSingleton<TriggerRuleEngine>();

        services.TryAddSingleton<IPlacementContentTypeResolver, PlacementContentTypeResolver>();
        services.TryAddSingleton<IPhysicalTagConsolidator, PhysicalTagConsolidator>();
        services.TryAddSingleton<PlacementEngine>();

        return services;
    }
}
