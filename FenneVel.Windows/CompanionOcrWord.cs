/*
 * Holds one recognized word and its bounding box, and derives the right edge and vertical midpoint
 * from position and size.
 */
using System.Collections.Immutable;
using System.Diagnostics.Metrics;
using FenneVel.Agent;
using FenneVel.Control;
using FenneVel.Diagnostics;
using Microsoft.Win32;

namespace FenneVel.Windows;

sealed record CompanionOcrWord(string Text, double X, double Y, double Width, double Height) { internal double Right => X + Width; internal double CenterY => Y + Height / 2; }
