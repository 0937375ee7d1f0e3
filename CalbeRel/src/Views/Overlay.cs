/*
 * Holds what the overview canvas reads while drawing: patch marks, answer dots at or above Least,
 * and toggles.
 */
using System;
using System.Collections.Generic;
using CalbeRel.Core;

namespace CalbeRel.Views;

public sealed class Overlay
{
    public IReadOnlyList<Patch> Patches = Array.Empty<Patch>();
    public IReadOnlyList<Answer> Answers = Array.Empty<Answer>();
    public float Least = 0.2f;
    public bool ShowAnswers = true;
    public bool ShowMarks = true;
}
