using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Dalledor.Diagnostics.Logs;

namespace Recar2.Algorithms
{
    public static class CarClassAlg
    {
        private static readonly ILog Log = LogManager.GetCurrentClassLog();

        /// <summary>
        ///     Построение зон вокруг авто
        /// </summary>
        public static List<Rectangle> GetCarZones(List<SRVariant> plates, int width_mx, int height_mx, double koefwidth, double koefheight)
        {
            var FrameCarZones = new List<Rectangle>();
            var PlatesZone = new List<Rectangle>();

            if (plates != null && plates.Any())
            {
                // сделали зоны
                var startLoc = plates.First().LocalizationZoneNum;
                var count = 0;
                var sumX = 0;
                var sumY = 0;
                var sumWidth = 0;
                var sumHeight = 0;

                foreach (var plate in plates)
                {
                    if (plate.LocalizationZoneNum == startLoc)
                    {
                        sumX += plate.SymbolsRect.X;
                        sumY += plate.SymbolsRect.Y;
                        sumWidth += plate.SymbolsRect.Width;
                        sumHeight += plate.SymbolsRect.Height;
                        count++;
                    }
                    else
                    {
                        sumX /= count;
                        sumY /= count;
                        sumWidth /= count;
                        sumHeight /= count;
                        PlatesZone.Add(new Rectangle(sumX, sumY, sumWidth, sumHeight));
                        startLoc = plate.LocalizationZoneNum;
                        count = 1;
                        sumX = plate.SymbolsRect.X;
                        sumY = plate.SymbolsRect.Y;
                        sumWidth = plate.SymbolsRect.Width;
                        sumHeight = plate.SymbolsRect.Height;
                    }
                }

                sumX /= count;
                sumY /= count;
                sumWidth /= count;
                sumHeight /= count;
                PlatesZone.Add(new Rectangle(sumX, sumY, sumWidth, sumHeight));

                foreach (var zone in PlatesZone)
                {
                    var x = zone.X;
                    var y = zone.Y;
                    var width = zone.Width;
                    var height = zone.Height;
                    var centrEdgeX = x + width / 2;
                    var centrEdgeY = y + height / 2;

                    x = (int)(centrEdgeX - width * koefwidth);
                    width = (int)(width * koefwidth * 2);
                    y = (int)(centrEdgeY - height * koefheight);
                    height = (int) (height * koefheight + height * koefheight * 0.25);

                    if (x < 0) x = 0;
                    if (y < 0) y = 0;
                    if (x + width > width_mx) width = width_mx - x;
                    if (y + height > height_mx) height = height_mx - y;

                    FrameCarZones.Add(new Rectangle(x, y, width, height));
                }
            }
            return FrameCarZones;
        }

        /// <summary>
        ///     зоны для подсвечивания
        /// </summary>
        public static IList<Rectangle> FinalCarZones(IList<Rectangle> Car_zones, IList<Rectangle> LocCZ)
        {
            var resultCarzones = new List<Rectangle>(Car_zones.ToArray());
            var farZones = new List<Rectangle>(LocCZ);

            try
            {
                foreach (var cz in Car_zones)
                {
                    var cz_xc = cz.X + cz.Width / 2;
                    var cz_yc = cz.Y + cz.Height / 2;
                    var cz_distance = (cz.X - cz_xc) * (cz.X - cz_xc) + (cz.Y - cz_yc) * (cz.Y - cz_yc);

                    foreach (var lcz in LocCZ)
                    {
                        var xmargin = lcz.X + lcz.Width / 2;
                        var ymargin = lcz.Y + lcz.Height / 2;
                        var d = (xmargin - cz_xc) * (xmargin - cz_xc) + (ymargin - cz_yc) * (ymargin - cz_yc);
                        if (d <= cz_distance)
                        {
                            farZones.Remove(lcz);
                        }
                    }
                }
                resultCarzones.AddRange(farZones);
            }
            catch (Exception e) when (!ExceptionExtensions.IsCritical(e))
            {
                Log.Error("ProcUnit.FinalCarZones", e);
            }
            return resultCarzones;
        }
    }
}
