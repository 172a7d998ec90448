/// <summary>
/// A callback type that takes a quest ID and a part ID.
/// </summary>
public delegate void QuestPartDelegate(int questId, int partId);
