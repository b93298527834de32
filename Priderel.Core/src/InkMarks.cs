namespace Priderel.Core;

/// <summary>
/// Ekraanile joonistatud märgete (joon, nool, kast, tekst) loend, mida saab
/// ükshaaval tagasi võtta või korraga kustutada.
/// </summary>
public sealed class InkMarks<T>
{
    readonly List<T> marks = [];

    /// <summary>
    /// This is the live list itself, so later changes show through it.
    /// </summary>
    public IReadOnlyList<T> Items => marks;
    public int Count => marks.Count;

    /// <summary>Antakse praegu olemasolevate kirjete arv.</summary>
    public event Action<int>? Changed;

    /// <summary>
    /// Changed always carries the count after the change.
    /// </summary>
    public void Add(T m) { marks.Add(m); Changed?.Invoke(marks.Count); }

    /// <summary>Uuendab väärtust alles siis, kui muudatus on tegelikult
    /// läbi läinud – tühja joonise tagasivõtmine ei tohi anda edu märku.</summary>
    public bool Undo()
    {
        // Undo on an empty list returns false and raises no event.
        if (marks.Count == 0) return false;
        marks.RemoveAt(marks.Count - 1);
        Changed?.Invoke(marks.Count);
        return true;
    }

    public void Clear()
    {
        // Clearing an empty list raises no Changed event.
        if (marks.Count == 0) return;
        marks.Clear();
        Changed?.Invoke(0);
    }
}
