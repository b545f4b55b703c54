/*
 * Holds the limits of one licence and moves them to and from object storage. Load and Save use the
 * same parameter names, taken from the property names with nameof, so a value saved by Save is
 * found again by Load. Signatures are kept as a child collection of items, each with Type, Id and
 * Permission attributes. ToString prints every limit on one line in the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dalledor.Storage;
using Dalledor.Verify;

namespace Recar2.Protection
{
    /// <summary>
    /// Ограничения лицензии. Значения по умолчанию не ограничивают ничего, кроме числа каналов (0 - не выдано).
    /// </summary>
    internal sealed class LicenseConstraints
    {
        /// <summary>
        /// Тип программы, для которой выдана лицензия.
        /// </summary>
        public ProgramKind AppKind { get; set; }

        /// <summary>
        /// Минимальная продолжительность обработки одного изображения.
        /// </summary>
        public int ImageProcessMinDuration { get; set; }

        /// <summary>
        /// Интервал времени, в который разрешена обработка изображений.
        /// </summary>
        public TimeSpan TimeInterval { get; set; }

        /// <summary>
        /// Ограничение количества обрабатываемых изображений.
        /// </summary>
        public int ImageCountLimit { get; set; }

        /// <summary>
        /// Дата начала действия лицензии (<see cref="DateTime.MinValue"/> - без ограничения).
        /// </summary>
        public DateTime BeginAllowedDate { get; set; }

        /// <summary>
        /// Дата окончания действия лицензии (<see cref="DateTime.MinValue"/> - без ограничения).
        /// </summary>
        public DateTime EndAllowedDate { get; set; }

        /// <summary>
        /// Ограничение количества клиентов.
        /// </summary>
        public int ClientLimit { get; set; }

        /// <summary>
        /// Признак демонстрационной версии.
        /// </summary>
        public bool IsDemoVersion { get; set; }

        /// <summary>
        /// Признак ограничения скорости обработки.
        /// </summary>
        public bool IsFpsLimitEnabled { get; set; }

        /// <summary>
        /// Ограничение скорости обработки (кадров в секунду), действует при <see cref="IsFpsLimitEnabled"/>.
        /// </summary>
        public double FpsLimit { get; set; }

        /// <summary>
        /// Maximum number of video processing channels; Load passes 0 as its default, so a missing
        /// parameter gives no channels.
        /// </summary>
        public int VideoProcessChannelMaxCount { get; set; }

        /// <summary>
        /// Maximum number of video viewing channels; Load passes 0 as its default.
        /// </summary>
        public int VideoViewChannelMaxCount { get; set; }

        /// <summary>
        /// Maximum number of image processing channels; Load passes 0 as its default.
        /// </summary>
        public int ImageProcessChannelMaxCount { get; set; }

        /// <summary>
        /// Разрешения сигнатур; <see langword="null"/> - список не задан.
        /// </summary>
        public IReadOnlyDictionary<Signature, SignaturePermission> Signatures { get; set; }

        /// <summary>
        /// Assigns every property from the reader, each with its own default, so nothing set on the
        /// object before the call survives. Keys come from nameof, so renaming a property also
        /// changes the key it is read under.
        /// </summary>
        public void Load(IObjectStorageReader reader)
        {
            Argument.IsNotNull(reader, nameof(reader));

            AppKind = reader.TryReadParameter(nameof(AppKind), ProgramKind.Undefined);
            ImageProcessMinDuration = reader.TryReadParameter(nameof(ImageProcessMinDuration), 0);
            TimeInterval = reader.TryReadParameter(nameof(TimeInterval), TimeSpan.Zero);
            ImageCountLimit = reader.TryReadParameter(nameof(ImageCountLimit), 0);
            BeginAllowedDate = reader.TryReadParameter(nameof(BeginAllowedDate), DateTime.MinValue);
            EndAllowedDate = reader.TryReadParameter(nameof(EndAllowedDate), DateTime.MinValue);
            ClientLimit = reader.TryReadParameter(nameof(ClientLimit), 0);
            IsDemoVersion = reader.TryReadParameter(nameof(IsDemoVersion), false);
            IsFpsLimitEnabled = reader.TryReadParameter(nameof(IsFpsLimitEnabled), false);
            FpsLimit = reader.TryReadParameter(nameof(FpsLimit), 0d);
            VideoProcessChannelMaxCount = reader.TryReadParameter(nameof(VideoProcessChannelMaxCount), 0);
            VideoViewChannelMaxCount = reader.TryReadParameter(nameof(VideoViewChannelMaxCount), 0);
            ImageProcessChannelMaxCount = reader.TryReadParameter(nameof(ImageProcessChannelMaxCount), 0);

            // An absent Signatures storage makes signaturesReader null, and the null-conditional
            // then sets Signatures to null (the "list not set" state) instead of an empty
            // dictionary.
            var signaturesReader = reader.TryGetChildStorage(nameof(Signatures));
            // Each child storage becomes one entry, with the Type and Id attributes as the key and
            // Permission as the value; ToDictionary throws if two children give equal keys.
            Signatures = signaturesReader?.GetChildStorages().ToDictionary(
                r => new Signature(r.ReadAttribute<string>("Type"), r.ReadAttribute<string>("Id")),
                r => r.ReadAttribute<SignaturePermission>("Permission"));
        }

        /// <summary>
        /// Writes the same parameter names that Load reads, so a Save followed by Load gives back
        /// the same limits.
        /// </summary>
        public void Save(IObjectStorageWriter writer)
        {
            Argument.IsNotNull(writer, nameof(writer));

            writer.WriteParameter(nameof(AppKind), AppKind);
            writer.WriteParameter(nameof(ImageProcessMinDuration), ImageProcessMinDuration);
            writer.WriteParameter(nameof(TimeInterval), TimeInterval);
            writer.WriteParameter(nameof(ImageCountLimit), ImageCountLimit);
            writer.WriteParameter(nameof(BeginAllowedDate), BeginAllowedDate);
            writer.WriteParameter(nameof(EndAllowedDate), EndAllowedDate);
            writer.WriteParameter(nameof(ClientLimit), ClientLimit);
            writer.WriteParameter(nameof(IsDemoVersion), IsDemoVersion);
            writer.WriteParameter(nameof(IsFpsLimitEnabled), IsFpsLimitEnabled);
            writer.WriteParameter(nameof(FpsLimit), FpsLimit);
            writer.WriteParameter(nameof(VideoProcessChannelMaxCount), VideoProcessChannelMaxCount);
            writer.WriteParameter(nameof(VideoViewChannelMaxCount), VideoViewChannelMaxCount);
            writer.WriteParameter(nameof(ImageProcessChannelMaxCount), ImageProcessChannelMaxCount);

            // A null Signatures is not written at all, which is why Load finds no child storage
            // and restores null.
            if (Signatures != null)
            {
                // Each pair becomes one "Signature" item carrying the Type, Id and Permission
                // attributes that Load reads back.
                writer.WriteCollection(nameof(Signatures), "Signature", Signatures, (w, pair) =>
                {
                    w.WriteAttribute("Type", pair.Key.Type);
                    w.WriteAttribute("Id", pair.Key.Id);
                    w.WriteAttribute("Permission", pair.Value);
                });
            }
        }

        /// <summary>
        /// Dates use the "d" pattern of the invariant culture, for example 03/15/2024. The FPS
        /// limit is printed only when IsFpsLimitEnabled is set, so 12.5 prints as "FPS limit: 12.5"
        /// and is otherwise "off". Signatures print as Type/Id=Permission joined by "; ", or as
        /// "none" when the list is not set.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "kind: {0}, video process channels: {1}, video view channels: {2}, image process channels: {3}, " +
                "dates: {4:d} - {5:d}, FPS limit: {6}, demo: {7}, clients: {8}, images: {9}, " +
                "image min duration: {10}, interval: {11}, signatures: {12}",
                AppKind, VideoProcessChannelMaxCount, VideoViewChannelMaxCount, ImageProcessChannelMaxCount,
                BeginAllowedDate, EndAllowedDate, IsFpsLimitEnabled ? FpsLimit.ToString(CultureInfo.InvariantCulture) : "off",
                IsDemoVersion, ClientLimit, ImageCountLimit, ImageProcessMinDuration, TimeInterval,
                Signatures == null ? "none" : string.Join("; ", Signatures.Select(s => $"{s.Key.Type}/{s.Key.Id}={s.Value}")));
        }
    }
}
