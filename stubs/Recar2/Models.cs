// SKELETON (to be replaced): Recar2.Models, Dalledor.Modeling, Recar2.RFM.IModelProvider, Recar2.IStencilWeightsProvider.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Recar2.Models
{
    public interface IDecoder
    {
        string GetPostfix();
        Stream Decode(Stream stream);
    }

    public class PlateStencilData
    {
        public string Id { get; }
        public string ModelId { get; }
        public string Pattern { get; }
        public bool IsCorrectNumber(string number) => throw new NotImplementedException();
    }

    public class Model
    {
        public string Id { get; }
        public IEnumerable<PlateStencilData> Stencils { get; }
    }

    public class StencilDescription
    {
        public string Id { get; }
        public double DefaultWeight { get; }
    }

    public class ModelDescription
    {
        public string Id { get; }
        public string Name { get; }
        public IEnumerable<StencilDescription> Stencils { get; }
        public Model Load() => throw new NotImplementedException();
    }

    public interface IModelResourcesContainer { }

    public class AssemblyModelResourcesContainer : IModelResourcesContainer
    {
        public AssemblyModelResourcesContainer(Assembly assembly) { }
    }

    public class ModelsLoader
    {
        public ModelsLoader(IModelResourcesContainer container, IDecoder decoder) { }
        public IEnumerable<Dalledor.Modeling.MathModelDescription> MathModelDescriptions => throw new NotImplementedException();
        public IEnumerable<ModelDescription> ModelDescriptions => throw new NotImplementedException();
    }
}

namespace Dalledor.Modeling
{
    public class Model { }

    public class MathModelDescription
    {
        public string Id { get; }
        public Model Load() => throw new NotImplementedException();
    }
}

namespace Recar2.RFM
{
    public interface IModelProvider
    {
        IEnumerable<Recar2.Models.Model> PlateModels { get; }
        Dalledor.Modeling.Model NoiseModelData { get; }
    }
}

namespace Recar2
{
    public interface IStencilWeightsProvider
    {
        IReadOnlyDictionary<Recar2.Models.PlateStencilData, double> Weights { get; }
    }
}
