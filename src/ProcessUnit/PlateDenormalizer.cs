/*
 * Turns the Latin letters in a plate number into their Cyrillic look-alikes when the plate's
 * stencil model is "ru" in any letter case, and returns other plates untouched.
 */
using System;
using System.Collections.Generic;
using Recar2.Algorithms;

namespace Recar2.ProcessUnit
{
	// Convert English symbols to Cyrillic

	static class PlateDenormalizer
	{
		public static Plate ConvertToCyrillic(Plate plate)
		{
			// The new Plate keeps the same Stencil and Estimate; only Number is converted.
			if (plate.Stencil.ModelId.Equals("ru", StringComparison.OrdinalIgnoreCase))
			{
				return new Plate(ConvertPlateNumber(plate.Number), plate.Stencil, plate.Estimate);
			}
			return plate;
		}


		#region Implementation

		static string ConvertPlateNumber(string plateNumber)
		{
			// Characters are mapped one by one, so the length is kept: "A123BC" becomes "а123вс".
			var cyrillicChars = new char[plateNumber.Length];
			for (var i = 0; i < cyrillicChars.Length; i++)
			{
				cyrillicChars[i] = ConvertSymbol(plateNumber[i]);
			}
			return new string(cyrillicChars);
		}

		static char ConvertSymbol(char symbol)
		{
			char result;
			if (_conversionTable.TryGetValue(symbol, out result))
			{
				return result;
			}
			return symbol;
		}

		#endregion // Implementation

		/// <summary>
		/// The keys are uppercase Latin letters only, so lowercase letters, digits and any other
		/// symbol pass through unchanged.
		/// </summary>
		static readonly Dictionary<char, char> _conversionTable = new Dictionary<char, char>
					{
			{ 'A', 'а' },
			{ 'B', 'в' },
			{ 'E', 'е' },
			{ 'K', 'к' },
			{ 'M', 'м' },
			{ 'H', 'н' },
			{ 'O', 'о' },
			{ 'P', 'р' },
			{ 'C', 'с' },
			{ 'T', 'т' },
			{ 'Y', 'у' },
			{ 'X', 'х' },
	};
	}
}
