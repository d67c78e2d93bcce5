/// <summary>
/// Fields are never initialized here, so they start as null, 0 and false.
/// </summary>
class Check
{
    public string Group, Name, Info, Hint; //Gruppe der Prüfung
    public int State;
    public bool Pro; // Ist Check erst für Pro Version
}
