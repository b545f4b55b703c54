/*
 * Enumerable set of a model's stencil infos with lookup by id. A fixed table maps older stencil
 * ids to current ones before the search.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Dalledor.Verify;

namespace Recar2
{
    public sealed class StencilCollection : IEnumerable<StencilInfo>
    {
        internal StencilCollection()
        {
            // Empty collection; its indexer always throws.
            _stencils = Enumerable.Empty<StencilInfo>();
        }

        internal StencilCollection(IEnumerable<StencilInfo> stencils)
        {
            Argument.IsNotNull(stencils, "stencils");
            // Keeps the given sequence as is and enumerates it on each lookup; ModelInfo passes an
            // array.
            _stencils = stencils;
        }

        public StencilInfo this[String stencilId]
        {
            get
            {
                String value;
                // An old id is swapped for its mapped id first, so both names resolve to the same
                // StencilInfo; ids not in the table are used unchanged.
                if (_oldStencilsCompatibility.TryGetValue(stencilId, out value))
                    stencilId = value;

                // Exact, case-sensitive linear search; an unknown id throws ArgumentException
                // naming the id after mapping.
                var result = _stencils.FirstOrDefault(info => info.Id == stencilId);
                if (result == null)
                    throw new ArgumentException(String.Format("Тип номера (шаблон) '{0}' не поддерживается.", stencilId), "stencilId");
                return result;
            }
        }

        public IEnumerator<StencilInfo> GetEnumerator() => _stencils.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private readonly IEnumerable<StencilInfo> _stencils;

        /// <summary>
        /// Static table shared by all collections, mapping older stencil ids to current ones.
        /// </summary>
        private static readonly Dictionary<String, String> _oldStencilsCompatibility = new Dictionary<String, String>
        {
            { "RU_a888aa88",  "RU_N01_a000aa00" },
            { "RU_a888aa188",  "RU_N02_a000aa100" },
            { "RU_a888aa788",  "RU_N03_a000aa700" },
            { "RU_aa888a88",  "RU_N04_aa000a00" },
            { "RU_aa888888",  "RU_N05_aa000000" },
            { "RU_aa88888",  "RU_N06_aa00000" },
            { "RU_888aD855",  "RU_N07_000aD055" },
            { "RU_888aD855i",  "RU_N08_000aD055i" },
            { "RU_888D88855",  "RU_N09_000D00055" },
            { "RU_888D88855i",  "RU_N10_000D00055i" },
            { "RU_a888855",  "RU_N11_a000055" },
            { "RU_a888855i",  "RU_N12_a000055i" },
            { "RU_8888aa55",  "RU_N13_0000aa55" }
        };
    }
}
