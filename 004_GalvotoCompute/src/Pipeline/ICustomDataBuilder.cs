/*
 * Turns raw pipeline data and runtime settings into a PipelineModel.
 */
using Galvoto.Compute.Configuration;

namespace Galvoto.Compute.Pipeline;

public interface ICustomDataBuilder
{
    PipelineModel Build(RawPipelineData raw, RuntimeGalvotoSettings config);
}
