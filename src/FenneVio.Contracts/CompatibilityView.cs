/*
 * Immutable records reporting an entry's compatibility: its protocol settings, its query keys
 * split by support, and the shape of its extra fields.
 */
using System.Collections.Generic;

namespace FenneVio.Contracts;

public sealed record CompatibilityView(
    string EntryKind,
    string Protocol,
    string Transport,
    string Security,
    string Mode,
    IReadOnlyList<string> QueryKeys,
    IReadOnlyList<string> UnsupportedQueryKeys,
    int UnrecognizedQueryKeyCount,
    ExtraShapeView Extra);

/// <summary>
/// Held by CompatibilityView.Extra; each field pairs a name with a type.
/// </summary>
public sealed record ExtraShapeView(
    string State,
    IReadOnlyList<ExtraFieldView> Fields,
    int UnrecognizedFieldCount,
    bool DuplicateFields);

public sealed record ExtraFieldView(
    string Name,
    string Type);
