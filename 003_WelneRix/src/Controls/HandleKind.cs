/*
 * Lists handle kinds: None, Move, the eight compass directions, and A, B, Tip and Width.
 */
using System.Windows;
using System.Windows.Controls;
using WelneRix.Models;

namespace WelneRix.Controls;

public enum HandleKind { None, Move, N, S, E, W, NE, NW, SE, SW, A, B, Tip, Width }
