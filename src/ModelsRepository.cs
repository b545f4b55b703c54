/*
 * Holds the plate models that the protection principal permits, loads them on demand, and exposes
 * the active ones in priority order together with per-stencil weights. The constructor reads
 * descriptions from the recar2.models.dll assembly. It requires a "noise" math model and at least
 * one permitted plate model, and enables a single default model. Nothing is loaded at
 * construction: PlateModels is empty and Weights is null until LoadModels runs. Settings.Apply
 * triggers LoadModels through the ApplyRequired event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using Dalledor.Diagnostics;
using Dalledor.Diagnostics.Logs;
using Dalledor.Modeling;
using Dalledor.Verify;

using Recar2.Models;
using Recar2.Protection;
using Recar2.RFM;

namespace Recar2
{
    public sealed class ModelsRepository : IModelProvider, IStencilWeightsProvider
    {
        private static readonly ILog Log = LogManager.GetCurrentClassLog();
        private readonly List<ModelInfo> _models = new List<ModelInfo>();
        /// <summary>
        /// Replaced as a whole by LoadModels; holds only enabled, loaded models sorted by
        /// descending Priority.
        /// </summary>
        private Recar2.Models.Model[] _activeModels;
        private readonly MathModelDescription _noiseModelDescription;
        /// <summary>
        /// Null until the first ApplyStencilWeights; each call builds a new dictionary.
        /// </summary>
        private Dictionary<PlateStencilData, Double> _stencilWeights;

        public IEnumerable<Recar2.Models.Model> PlateModels => _activeModels;
        public Dalledor.Modeling.Model NoiseModelData { get; private set; }
        public ModelsSettings Settings { get; }

        IReadOnlyDictionary<PlateStencilData, double> IStencilWeightsProvider.Weights => _stencilWeights;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="ModelsRepository"/>.
        /// </summary>
        /// <param name="decoder">Декодер параметров моделей.</param>
        /// <param name="modelPrincipal">Информация о разрешенных моделях.</param>
        public ModelsRepository(IDecoder decoder, IModelPrincipal modelPrincipal, String modelsDirectory = null)
        {
            Argument.IsNotNull(decoder, "decoder");
            Argument.IsNotNull(modelPrincipal, "modelPrincipal");

            var modelsLoader = new ModelsLoader(GetModelResourcesContainer(modelsDirectory), decoder);
            _activeModels = new Recar2.Models.Model[0];

            // The noise description is required, but only the description is kept here; its data
            // loads lazily in LoadModels.
            _noiseModelDescription = modelsLoader.MathModelDescriptions.FirstOrDefault(d => d.Id == "noise");
            if (_noiseModelDescription == null)
            {
                throw new InvalidOperationException("Model 'noise' not found.");
            }

            // считываем (какие модели доступны по ключу)
            foreach (ModelDescription md in modelsLoader.ModelDescriptions)
            {
                // Models without permission are left out entirely, so neither ModelCollection nor
                // the settings ever see them.
                if (modelPrincipal.HasPermissionFor(md))
                {
                    Log.DebugFormat("Model detected: {0}.", md);
                    // добавляем модель и её шаблоны
                    var info = new ModelInfo(md);
                    _models.Add(info);
                }
            }

            if (!_models.Any())
            {
                throw new InvalidOperationException("No plate models or stencils loaded.");
            }

            LoadDefaults();

            Settings = new ModelsSettings(new ModelCollection(_models));
            // Apply on the settings reloads models, so enabling a model takes effect only after
            // Apply.
            Settings.ApplyRequired += (s, e) => LoadModels();
        }

        private static IModelResourcesContainer GetModelResourcesContainer(String modelsDirectory = null)
        {
            // Without a directory, the models assembly is looked up in the directory from
            // DirectoryNameGenerator.FromAssemblyLocation().
            String modelsAssemblyPath = Path.Combine(modelsDirectory ?? DirectoryNameGenerator.FromAssemblyLocation(), "recar2.models.dll");
            Assembly modelsAssembly = Assembly.LoadFile(modelsAssemblyPath);
            return new AssemblyModelResourcesContainer(modelsAssembly);
        }

        private void LoadDefaults()
        {
            ModelInfo[] models = _models.ToArray();

            // подгружаем стандартные модели.
            ModelInfo defaultModel = null;
            // Picks "ru" if present, otherwise the first model. For [A, ru, B], A is taken first
            // and then replaced by ru; B is skipped because defaultModel is already set and B's id
            // is not "ru".
            foreach (var info in models)
            {
                if (defaultModel == null || info.Id == "ru")
                    defaultModel = info;
            }
            foreach (var info in models)
            {
                // Exactly one model ends up enabled with priority 1; all others are disabled with
                // priority 0.
                if (info == defaultModel)
                {
                    info.IsEnabled = true;
                    info.Priority = 1;
                }
                else
                {
                    info.IsEnabled = false;
                    info.Priority = 0;
                }
            }
        }

        /// <summary>
        /// Загружает модели номерных знаков в соответствии с текущими настройками.
        /// </summary>
        public void LoadModels()
        {
            var models = _models.ToArray();

            if (NoiseModelData == null)
                NoiseModelData = _noiseModelDescription.Load();

            foreach (ModelInfo mi in models)
            {
                ModelDescription md = mi.Description;

                // Only enabled models that are not yet linked get loaded. A disabled model keeps
                // its loaded data but drops out of the active list.
                if (mi.IsEnabled && mi.Model == null)
                {
                    Log.InfoFormat("Loading model {0}...", md);
                    mi.LinkToModel(md.Load());
                    Log.InfoFormat("Model loaded: {0}.", mi);
                }
            }

            // For example, enabled models with priorities 1 and 3 yield the priority-3 model
            // first.
            _activeModels = _models.Where(m => m.IsEnabled && m.Model != null).OrderByDescending(m => m.Priority).Select(m => m.Model)
              .ToArray();

            ApplyStencilWeights();
        }

        public void ApplyStencilWeights()
        {
            var weights = new Dictionary<PlateStencilData, Double>();
            var models = _models.ToArray();

            foreach (ModelInfo mi in models)
            {
                foreach (StencilInfo s in mi.Stencils)
                {
                    // Stencils without loaded data are left out of the weights.
                    if (s.Stencil == null)
                        continue;

                    // Stencils of disabled or unloaded models get weight 0 instead of being
                    // dropped. Add throws if two StencilInfos share the same PlateStencilData.
                    if (mi.IsEnabled && mi.Model != null)
                        weights.Add(s.Stencil, s.Weight);
                    else
                        weights.Add(s.Stencil, 0.0D);
                }
            }

            _stencilWeights = weights;
        }
    }
}
