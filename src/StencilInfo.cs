/*
 * Holds one stencil's settings: a weight between 0 and 1, the owning ModelInfo, the description,
 * and the stencil data once ModelInfo.LinkToModel binds it.
 */
using System;

using Dalledor.Verify;

using Recar2.Models;

namespace Recar2
{
public sealed class StencilInfo
{
    private Double _weight;

    public String Id => Description.Id;
    public Double Weight
    {
        get { return _weight; }
        set
        {
            // Values outside 0..1 are rejected. The constructor sets the initial DefaultWeight
            // directly, without this check.
            Argument.IsInRange(0d, value, 1d, "value");
            _weight = value;
        }
    }

    public ModelInfo Model { get; }
    public StencilDescription Description { get; }

    /// <summary>
    /// Null until LinkToModel binds it; ApplyStencilWeights skips stencils that are still null.
    /// </summary>
    public PlateStencilData Stencil { get; internal set; }

    public StencilInfo(ModelInfo model, StencilDescription description)
    {
        Argument.IsNotNull(description, "description");
        Argument.IsNotNull(model, "model");

        Model = model;
        Description = description;
        _weight = description.DefaultWeight;
    }

    public override String ToString()
    {
        return Id;
    }
}
}
