/*
 * Data shapes read from JSON: a version string and a list of questions, each with its text, the
 * correct option id and its options.
 */
using System.Collections.Generic;
using System;

[Serializable]
public class QuestionList
{
    public string Version;
    public List<Question> Questions = new List<Question>();
}

[Serializable]
public class Question
{
    public int QuestionId;
    public string QuestionText;
    public int CorrectOption;
    public List<Option> Options = new List<Option>();
}

[Serializable]
public class Option
{
    public int OptionId;
    public string OptionText;
}
