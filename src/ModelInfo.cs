/*
 * Pairs a model description with user settings (enabled flag and priority) and, once loaded, the
 * model data. Its StencilInfo objects are created from the description and later bound to the
 * loaded stencil data by LinkToModel.
 */
using System;
using System.Globalization;
using System.Linq;

using Dalledor.Verify;

using Recar2.Models;

namespace Recar2
{
public sealed class ModelInfo
{
    public String Id => Description.Id;
    public String Name => Description.Name;
    public Boolean IsEnabled { get; set; }
    public Int32 Priority { get; set; }
    public StencilCollection Stencils { get; }

    public ModelDescription Description { get; }

    /// <summary>
    /// Null until LinkToModel is called; ModelsRepository.LoadModels uses null to decide whether a
    /// model still needs loading.
    /// </summary>
    internal Models.Model Model { get; private set; }

    public ModelInfo(ModelDescription description)
    {
        Argument.IsNotNull(description, "description");

        Description = description;
        // Each StencilInfo keeps a back-reference to this instance, and ToArray fixes the set at
        // construction.
        Stencils = new StencilCollection(description.Stencils.Select(s => new StencilInfo(this, s)).ToArray());
    }

    public void LinkToModel(Models.Model model)
    {
        Argument.IsNotNull(model, "model");
        // The loaded model must carry the same id as the description.
        Argument.IsTrue(model.Id == Description.Id, "model", "Загруженная модель не походит под описание.");
        Model = model;

        // связывание загруженных данных шаблонов с объектами 
        foreach(var stencilData in Model.Stencils)
        {
            // First pass: every stencil in the loaded model must exist in the description,
            // otherwise ArgumentException.
            var stencilInfo = Stencils.FirstOrDefault(s => s.Id == stencilData.Id);
            if (stencilInfo != null)
                stencilInfo.Stencil = stencilData;
            else
                throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, "Модель и описание не совпадают. Шаблон '{0}' отсутствует в описании.", stencilData.Id), "model");
        }

        // Second pass: every described stencil must have received data, so stencils must match in
        // both directions.
        var missingStencil = Stencils.FirstOrDefault(s => s.Stencil == null);
        if (missingStencil != null)
            throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, "Модель и описание не совпадают. Шаблон '{0}' отсутствует в модели.", missingStencil.Id), "model");
    }

    public override String ToString()
    {
        return String.Format(CultureInfo.InvariantCulture, "{0}, priority: {1}", Description, Priority);
    }
}
}
