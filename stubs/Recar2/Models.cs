// Stand-in for the Recar2 plate-model library (outside code): model resources, their descriptions and loaded models.
// A model resource is XML: <Model Id Name><Stencil Id Pattern Weight/>...</Model>; a math model is <MathModel Id/>.
// Resources are named "*.model" / "*.mathmodel" followed by the decoder's postfix and decoded with that decoder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Dalledor.Verify;

namespace Recar2.Models
{
    /// <summary>
    /// Decoder of model resources.
    /// </summary>
    public interface IDecoder
    {
        string GetPostfix();

        Stream Decode(Stream stream);
    }

    /// <summary>
    /// Loaded plate stencil: id, model and pattern (a = letter, 0 = digit, any other character literal).
    /// </summary>
    public class PlateStencilData
    {
        internal PlateStencilData(string id, string modelId, string pattern)
        {
            Id = id;
            ModelId = modelId;
            Pattern = pattern;
        }

        public string Id { get; }

        public string ModelId { get; }

        public string Pattern { get; }

        public bool IsCorrectNumber(string number)
        {
            return number != null && number.Length == Pattern.Length &&
                   number.Select((c, i) => Fits(c, Pattern[i])).All(f => f);
        }

        internal static bool Fits(char symbol, char pattern)
        {
            if (pattern == 'a')
                return char.IsLetter(symbol) && Recar2.Algorithms.PlateGlyphs.Table.ContainsKey(symbol);
            if (pattern == '0')
                return char.IsDigit(symbol);
            return symbol == pattern;
        }

        public override string ToString()
        {
            return Id;
        }
    }

    /// <summary>
    /// Loaded plate model.
    /// </summary>
    public class Model
    {
        internal Model(string id, IEnumerable<PlateStencilData> stencils)
        {
            Id = id;
            Stencils = stencils.ToArray();
        }

        public string Id { get; }

        public IEnumerable<PlateStencilData> Stencils { get; }
    }

    /// <summary>
    /// Stencil as a model description lists it.
    /// </summary>
    public class StencilDescription
    {
        internal StencilDescription(string id, double defaultWeight)
        {
            Id = id;
            DefaultWeight = defaultWeight;
        }

        public string Id { get; }

        public double DefaultWeight { get; }
    }

    /// <summary>
    /// Description of a plate model resource; <see cref="Load"/> gives the model.
    /// </summary>
    public class ModelDescription
    {
        private readonly XElement _element;

        internal ModelDescription(XElement element)
        {
            _element = element;
            Id = (string)element.Attribute("Id");
            Name = (string)element.Attribute("Name");
            Stencils = element.Elements("Stencil")
                .Select(s => new StencilDescription((string)s.Attribute("Id"), (double)s.Attribute("Weight")))
                .ToArray();
        }

        public string Id { get; }

        public string Name { get; }

        public IEnumerable<StencilDescription> Stencils { get; }

        public Model Load()
        {
            return new Model(Id, _element.Elements("Stencil")
                .Select(s => new PlateStencilData((string)s.Attribute("Id"), Id, (string)s.Attribute("Pattern"))));
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} ({1})", Id, Name);
        }
    }

    /// <summary>
    /// Source of model resources.
    /// </summary>
    public interface IModelResourcesContainer
    {
        IEnumerable<string> ResourceNames { get; }

        Stream Open(string name);
    }

    /// <summary>
    /// Model resources embedded in an assembly.
    /// </summary>
    public class AssemblyModelResourcesContainer : IModelResourcesContainer
    {
        private readonly Assembly _assembly;

        public AssemblyModelResourcesContainer(Assembly assembly)
        {
            Argument.IsNotNull(assembly, nameof(assembly));
            _assembly = assembly;
        }

        public IEnumerable<string> ResourceNames => _assembly.GetManifestResourceNames();

        public Stream Open(string name)
        {
            return _assembly.GetManifestResourceStream(name);
        }
    }

    /// <summary>
    /// Reads the model and math-model resources of a container that carry the decoder's postfix.
    /// </summary>
    public class ModelsLoader
    {
        public ModelsLoader(IModelResourcesContainer container, IDecoder decoder)
        {
            Argument.IsNotNull(container, nameof(container));
            Argument.IsNotNull(decoder, nameof(decoder));

            var postfix = decoder.GetPostfix() ?? string.Empty;
            ModelDescriptions = Read(container, decoder, ".model" + postfix).Select(e => new ModelDescription(e)).ToArray();
            MathModelDescriptions = Read(container, decoder, ".mathmodel" + postfix)
                .Select(e => new Dalledor.Modeling.MathModelDescription(e)).ToArray();
        }

        public IEnumerable<Dalledor.Modeling.MathModelDescription> MathModelDescriptions { get; }

        public IEnumerable<ModelDescription> ModelDescriptions { get; }

        private static IEnumerable<XElement> Read(IModelResourcesContainer container, IDecoder decoder, string suffix)
        {
            foreach (var name in container.ResourceNames.Where(n => n.EndsWith(suffix, StringComparison.Ordinal)))
            {
                using (var stream = container.Open(name))
                using (var decoded = decoder.Decode(stream))
                {
                    yield return XDocument.Load(decoded).Root;
                }
            }
        }
    }
}

namespace Dalledor.Modeling
{
    /// <summary>
    /// Loaded math model.
    /// </summary>
    public class Model
    {
    }

    /// <summary>
    /// Description of a math-model resource.
    /// </summary>
    public class MathModelDescription
    {
        internal MathModelDescription(XElement element)
        {
            Id = (string)element.Attribute("Id");
        }

        public string Id { get; }

        public Model Load()
        {
            return new Model();
        }
    }
}

namespace Recar2.RFM
{
    /// <summary>
    /// Loaded models for the recognition engine.
    /// </summary>
    public interface IModelProvider
    {
        /// <summary>Active plate models, highest priority first.</summary>
        IEnumerable<Recar2.Models.Model> PlateModels { get; }

        Dalledor.Modeling.Model NoiseModelData { get; }
    }
}

namespace Recar2
{
    /// <summary>
    /// Stencil weights in [0, 1]; a stencil with weight 0 is disabled.
    /// </summary>
    public interface IStencilWeightsProvider
    {
        IReadOnlyDictionary<Recar2.Models.PlateStencilData, double> Weights { get; }
    }
}
