/*
 * Read-only view over the permitted model infos, with lookup of models by id and of stencils by id
 * across all models. The stencil index is built once, in the constructor, from each model's
 * Stencils.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Dalledor.Verify;

namespace Recar2
{
    public sealed class ModelCollection :
        IReadOnlyCollection<ModelInfo>
    {
        public Int32 Count => _models.Count;

        /// <summary>
        /// Exists and the indexer compare ids ignoring case, while TryFindModel uses exact ordinal
        /// equality.
        /// </summary>
        public Boolean Exists(String modelId) => _models
            .Any(info => info.Id.Equals(modelId, StringComparison.OrdinalIgnoreCase));

        public ModelInfo this[String modelId]
        {
            get
            {
                Argument.IsNotNull(modelId, "modelId");

                ModelInfo result = _models.FirstOrDefault(info => info.Id.Equals(modelId, StringComparison.OrdinalIgnoreCase));
                // An unknown id throws ArgumentException instead of returning null; use Exists or
                // TryFindModel to probe.
                if (result == null)
                    throw new ArgumentException(String.Format("Модель '{0}' не поддерживается.", modelId), "modelId");
                return result;
            }
        }

        public ModelInfo TryFindModel(String modelId)
        {
            return _models.FirstOrDefault(m => m.Id == modelId);
        }

        public StencilInfo TryFindStencil(String stencilId)
        {
            StencilInfo result;
            // Case-sensitive lookup; result stays null when the id is absent.
            _stencils.TryGetValue(stencilId, out result);
            return result;
        }

        internal ModelCollection(IReadOnlyCollection<ModelInfo> models)
        {
            Argument.IsNotNull(models, "models");

            _models = models;
            // Stencil ids must be unique across all models, because ToDictionary throws
            // ArgumentException on a duplicate key.
            _stencils = models.SelectMany(m => m.Stencils).ToDictionary(s => s.Id, s => s);
        }

        public IEnumerator<ModelInfo> GetEnumerator() => _models.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private readonly IReadOnlyCollection<ModelInfo> _models;
        private readonly Dictionary<String, StencilInfo> _stencils;
    }
}
