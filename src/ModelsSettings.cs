/*
 * Saves and restores per-model settings (enabled flag, priority and stencil weights) through
 * object storage, and signals its owner to apply them. Load and Save only touch the ModelInfo and
 * StencilInfo objects. The loaded models change only when Apply raises ApplyRequired, which
 * ModelsRepository handles by calling LoadModels.
 */
using System;
using System.Linq;

using Dalledor.Storage;
using Dalledor.Verify;

namespace Recar2
{
    public sealed class ModelsSettings
    {
        public ModelCollection Models { get; }

        /// <summary>
        /// ModelsRepository subscribes here; with no subscriber, Apply does nothing.
        /// </summary>
        internal event EventHandler ApplyRequired;
        private void OnApplyRequired()
        {
            ApplyRequired?.Invoke(this, EventArgs.Empty);
        }

        internal ModelsSettings(ModelCollection collection)
        {
            Argument.IsNotNull(collection, "collection");
            Models = collection;
        }

        public void Apply()
        {
            OnApplyRequired();
        }

        public void Save(IObjectStorageWriter writer)
        {
            Argument.IsNotNull(writer, "writer");

            foreach (var info in Models)
            {
                // Writes one "Model" child per model, keyed by the Id attribute that Load reads
                // back.
                IObjectStorageWriter child = writer.BeginChildObject("Model");
                child.WriteAttribute("Id", info.Id);
                child.WriteParameter("IsEnabled", info.IsEnabled);
                child.WriteParameter("Priority", info.Priority);
                child.WriteCollection("Stencils", "Stencil", info.Stencils,
                  (w, stencilInfo) =>
                  {
                      w.WriteAttribute("Id", stencilInfo.Id);
                      w.WriteAttribute("Weight", stencilInfo.Weight);
                  });
                writer.EndChildObject(child);
            }
        }

        public void Load(IObjectStorageReader reader)
        {
            Argument.IsNotNull(reader, "reader");

            foreach (var modelReader in reader.GetChildStorages())
            {
                String modelId = modelReader.ReadAttribute<String>("Id");
                // Ids match exactly and case-sensitively. Stored models or stencils not in the
                // collection are skipped, and models missing from storage keep their current
                // values.
                ModelInfo info = Models.FirstOrDefault(m => m.Id == modelId);
                if (info != null)
                {
                    info.IsEnabled = modelReader.ReadParameter<Boolean>("IsEnabled");
                    info.Priority = modelReader.ReadParameter<Int32>("Priority");

                    IObjectStorageReader stencilLists = modelReader.GetChildStorage("Stencils");
                    foreach (var stencilReader in stencilLists.GetChildStorages())
                    {
                        String stencilId = stencilReader.ReadAttribute<String>("Id");
                        StencilInfo stencilInfo = info.Stencils.FirstOrDefault(s => s.Id == stencilId);
                        // The assignment goes through StencilInfo's range check, so a stored
                        // weight outside 0..1 throws.
                        if (stencilInfo != null)
                            stencilInfo.Weight = stencilReader.ReadAttribute<Double>("Weight");
                    }
                }
            }
        }
    }
}
