/*
 * Loads the Questions resource from JSON into a static list and returns questions picked at
 * random; ReadData must run before GetRandomQuestion.
 */
using UnityEngine;

public static class QuestionsService
{
    private static QuestionList QuestionList { get; set; }

    public static void ReadData()
    {
        QuestionList = JsonUtility.FromJson<QuestionList>(Resources.Load<TextAsset>("Questions").text);
    }

    public static Question GetRandomQuestion()
    {
        // The integer form of Range excludes its upper bound, so the index runs from 0 to Count
        // minus 1.
        int randomIndex = UnityEngine.Random.Range(0, QuestionList.Questions.Count);
        return QuestionList.Questions[randomIndex];
    }
}
