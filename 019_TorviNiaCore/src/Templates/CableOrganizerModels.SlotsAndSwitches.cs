using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>
/// Wejście symulatora montażu złącz. Tłumaczenie komórki „CONNECTORS" na typowane
/// parametry generatora. Wszystkie pomiary w mm.
/// </summary>
/// <param name="Id">Unikalny identyfikator slotu (np. „src:I1:OUT", „tgt:0").</param>
/// <param name="D">Średnica przewodu.</param>
/// <param name="Hole">Wymiar „Hole" komórki CONNECTOR (0 gdy puste).</param>
/// <param name="Wo">Szerokość konektora per-port, zewnętrzna.</param>
/// <param name="Wn">Szerokość konektora per-port, wewnętrzna.</param>
/// <param name="Own">Czy był własny dopasowany otwór (nie pusta komórka).</param>
/// <param name="ConnOn">Czy włączono ConnW/ConnH/ConnBoot.</param>
/// <param name="ConnW">Szerokość konektora.</param>
/// <param name="ConnH">Wysokość konektora.</param>
/// <param name="ConnBoot">Długość osłony konektora.</param>
public sealed record CableOrganizerSlot(
    string Id,
    double D,
    double Hole,
    double Wo,
    double Wn,
    bool Own,
    bool ConnOn,
    double ConnW,
    double ConnH,
    double ConnBoot);

/// <summary>Wynik symulatora dla jednego elementu komponentu.</summary>
/// <param name="To">Adres elementu, do którego trafi wynik (&lt;switch to=...&gt;).</param>
/// <param name="Positions">Pozycje punktów krzywej gałęzi w lokalnym układzie bloku.</param>
/// <param name="BlockLength">Wymagana długość bloku.</param>
/// <param name="ResultValid">Czy wynik jest poprawny.</param>
/// <param name="Values">Wynikowy zestaw wartości parametrów.</param>
public sealed record CableOrganizerMountSwitch(
    string To,
    IReadOnlyList<(string X, double Y, double Z)> Positions,
    double BlockLength,
    bool ResultValid,
    Dictionary<string, TemplateParameterValue?> Values);

/// <summary>Grupa slotów, które dzielą wartości jednego slotu źródłowego.</summary>
/// <param name="Indices">Indeksy slotów należące do grupy.</param>
/// <param name="Source">Slot używany do Hole/Wo/Wn.</param>
public sealed record CableOrganizerValueGroup(
    IReadOnlyList<int> Indices,
    CableOrganizerSlot Source);
