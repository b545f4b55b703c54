/*
 * Turns recognised plate variants into enlarged car rectangles, then merges them with a second
 * list of zones for highlighting. GetCarZones averages the symbol rectangles of each consecutive
 * run of plates that share a localization zone number, grows each average around its centre and
 * clips it to the frame size. FinalCarZones keeps every car zone, drops each zone of the second
 * list whose centre lies close to a car zone's centre, and appends the rest.
 */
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
            var frameCarZones = new List<Rectangle>();
            var plateZones = new List<Rectangle>();

            // A null or empty plate list yields an empty result.
            if (plates != null && plates.Any())
            {
                // сделали зоны
                var startLoc = plates.First().LocalizationZoneNum;
                var count = 0;
                var sumX = 0;
                var sumY = 0;
                var sumWidth = 0;
                var sumHeight = 0;

                // Plates are grouped only by adjacency, so a zone number that reappears after a
                // different one starts a new group and a new average.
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
                        // A change of zone number closes the current group. Integer division
                        // truncates, so X values 101 and 104 average to 102.
                        sumX /= count;
                        sumY /= count;
                        sumWidth /= count;
                        sumHeight /= count;
                        plateZones.Add(new Rectangle(sumX, sumY, sumWidth, sumHeight));
                        startLoc = plate.LocalizationZoneNum;
                        count = 1;
                        sumX = plate.SymbolsRect.X;
                        sumY = plate.SymbolsRect.Y;
                        sumWidth = plate.SymbolsRect.Width;
                        sumHeight = plate.SymbolsRect.Height;
                    }
                }

                // Closes the last open group; count is at least 1 here because the list is
                // non-empty.
                sumX /= count;
                sumY /= count;
                sumWidth /= count;
                sumHeight /= count;
                plateZones.Add(new Rectangle(sumX, sumY, sumWidth, sumHeight));

                foreach (var zone in plateZones)
                {
                    var x = zone.X;
                    var y = zone.Y;
                    var width = zone.Width;
                    var height = zone.Height;
                    var centerX = x + width / 2;
                    var centerY = y + height / 2;

                    // Example: an averaged rectangle (100,200,50,20) with koefwidth 2 and
                    // koefheight 3 has centre (125,210) and becomes x=25, width=200, y=150,
                    // height=75.
                    x = (int)(centerX - width * koefwidth);
                    width = (int)(width * koefwidth * 2);
                    y = (int)(centerY - height * koefheight);
                    // The box reaches koefheight heights above the centre but only a quarter of
                    // that below it, so it lies mostly above the plate.
                    height = (int) (height * koefheight + height * koefheight * 0.25);

                    // Moves the left and top edges to 0 if negative, and shortens width and height
                    // so the right and bottom edges stay within width_mx and height_mx.
                    if (x < 0) x = 0;
                    if (y < 0) y = 0;
                    if (x + width > width_mx) width = width_mx - x;
                    if (y + height > height_mx) height = height_mx - y;

                    frameCarZones.Add(new Rectangle(x, y, width, height));
                }
            }
            return frameCarZones;
        }

        /// <summary>
        ///     зоны для подсвечивания
        /// </summary>
        public static IList<Rectangle> FinalCarZones(IList<Rectangle> Car_zones, IList<Rectangle> LocCZ)
        {
            // The result starts as a copy of Car_zones. AddRange runs last, so if an exception is
            // logged the result holds no LocCZ zones.
            var resultCarZones = new List<Rectangle>(Car_zones.ToArray());
            var farZones = new List<Rectangle>(LocCZ);

            try
            {
                foreach (var cz in Car_zones)
                {
                    var czCenterX = cz.X + cz.Width / 2;
                    var czCenterY = cz.Y + cz.Height / 2;
                    // Squared distance from the top-left corner to the centre, a quarter of the
                    // squared diagonal; a 100x60 zone gives 50*50+30*30=3400.
                    var czHalfDiagonalSquared = (cz.X - czCenterX) * (cz.X - czCenterX) + (cz.Y - czCenterY) * (cz.Y - czCenterY);

                    foreach (var lcz in LocCZ)
                    {
                        var lczCenterX = lcz.X + lcz.Width / 2;
                        var lczCenterY = lcz.Y + lcz.Height / 2;
                        var distanceSquared = (lczCenterX - czCenterX) * (lczCenterX - czCenterX) + (lczCenterY - czCenterY) * (lczCenterY - czCenterY);
                        // Compares squared values, so no square root is needed. With a 100x60 zone
                        // at the origin, a LocCZ centre at (80,40) is 1000 away and is dropped.
                        if (distanceSquared <= czHalfDiagonalSquared)
                        {
                            // List.Remove compares rectangles by value. A zone that has already
                            // been removed makes Remove return false and change nothing.
                            farZones.Remove(lcz);
                        }
                    }
                }
                resultCarZones.AddRange(farZones);
            }
            catch (Exception e) when (!e.IsCritical())
            {
                Log.Error("ProcUnit.FinalCarZones", e);
            }
            return resultCarZones;
        }
    }
}
