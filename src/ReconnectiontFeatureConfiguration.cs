/*
 * Holds the current ReconnectionFeatureParameters, raises ParametersChanged when they are
 * replaced, and reads and writes them as six named parameters in an object storage container. Load
 * and Save use the same parameter names, so the two must be changed together.
 */
using Dalledor.Storage;
using Dalledor.Verify;
using System;

namespace Recar2
{
    internal sealed class ReconnectiontFeatureConfiguration
    {
        /// <summary>
        /// Attribute name under which each of the six values is stored.
        /// </summary>
        private const string ValueAttributeName = "Value";

        private ReconnectionFeatureParameters _parameters;

        /// <summary>
        /// Происходит после изменения параметров.
        /// </summary>
        public event EventHandler ParametersChanged;

        /// <summary>
        /// Вызывает событие <see cref="ParametersChanged"/>.
        /// </summary>
        /// <param name="e">Аргументы события.</param>
        private void OnParametersChanged(EventArgs e)
        {
            this.ParametersChanged?.Invoke(this, e);
        }

        public ReconnectionFeatureParameters Defaults { get; }

        /// <summary>
        /// Возвращает или устанавливает параметры
        /// </summary>
        public ReconnectionFeatureParameters Parameters
        {
            get { return _parameters; }
            set
            {
                Argument.IsNotNull(value, nameof(value));

                // Reference comparison: the parameters class defines no equality, so assigning a
                // new instance with identical values still raises ParametersChanged, while
                // assigning the same instance again does not.
                if (_parameters != value)
                {
                    _parameters = value;
                    this.OnParametersChanged(EventArgs.Empty);
                }
            }
        }

        public void Load(IObjectStorageReader reader)
        {
            Argument.IsNotNull(reader, nameof(reader));

            // Each value is read with its default as the fallback argument, and the assembled
            // object goes through the constructor's validation. Because a new instance is always
            // assigned, every successful Load raises ParametersChanged.
            this.Parameters = new ReconnectionFeatureParameters
                (
                    reader.TryReadParameter<bool>(nameof(ReconnectionFeatureParameters.CyclicReconnection), ValueAttributeName, ReconnectionFeatureParameters.Defaults.CyclicReconnection),
                    reader.TryReadParameter<TimeSpan>(nameof(ReconnectionFeatureParameters.CyclicReconnectionTimeout), ValueAttributeName, ReconnectionFeatureParameters.Defaults.CyclicReconnectionTimeout),
                    reader.TryReadParameter<bool>(nameof(ReconnectionFeatureParameters.Reconnection), ValueAttributeName, ReconnectionFeatureParameters.Defaults.Reconnection),
                    reader.TryReadParameter<TimeSpan>(nameof(ReconnectionFeatureParameters.UpdateMatrixTimeout), ValueAttributeName, ReconnectionFeatureParameters.Defaults.UpdateMatrixTimeout),
                    reader.TryReadParameter<TimeSpan>(nameof(ReconnectionFeatureParameters.ReconnectionTimeout), ValueAttributeName, ReconnectionFeatureParameters.Defaults.ReconnectionTimeout),
                    reader.TryReadParameter<int>(nameof(ReconnectionFeatureParameters.RetryCount), ValueAttributeName, ReconnectionFeatureParameters.Defaults.RetryCount)
                );
        }

        public void Save(IObjectStorageWriter writer)
        {
            Argument.IsNotNull(writer, nameof(writer));

            // Keys come from nameof on the parameter properties, so renaming a property changes
            // its stored key, and values saved earlier would no longer match it.
            writer.WriteParameter(nameof(ReconnectionFeatureParameters.CyclicReconnection), ValueAttributeName, this.Parameters.CyclicReconnection);
            writer.WriteParameter(nameof(ReconnectionFeatureParameters.CyclicReconnectionTimeout), ValueAttributeName, this.Parameters.CyclicReconnectionTimeout);
            writer.WriteParameter(nameof(ReconnectionFeatureParameters.Reconnection), ValueAttributeName, this.Parameters.Reconnection);
            writer.WriteParameter(nameof(ReconnectionFeatureParameters.UpdateMatrixTimeout), ValueAttributeName, this.Parameters.UpdateMatrixTimeout);
            writer.WriteParameter(nameof(ReconnectionFeatureParameters.ReconnectionTimeout), ValueAttributeName, this.Parameters.ReconnectionTimeout);
            writer.WriteParameter(nameof(ReconnectionFeatureParameters.RetryCount), ValueAttributeName, this.Parameters.RetryCount);
        }

        public void SetDefaults()
        {
            // Raises ParametersChanged only when the current instance is not already the defaults
            // object.
            this.Parameters = this.Defaults;
        }

        public ReconnectiontFeatureConfiguration()
        {
            this.Defaults = ReconnectionFeatureParameters.Defaults;
            // Assigns the field directly, so construction raises no event and Parameters is never
            // null.
            this._parameters = this.Defaults;
        }
    }
}
