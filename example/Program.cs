using System;
using Json;

class Person
{
    [Json("full_name")] public string Name;
    [Json] public int Age;
    [Json] public string[] Tags;
}

static class Program
{
    static void Main()
    {
        var person = new Person { Name = "Ada \"the first\"", Age = 36, Tags = new[] { "math", "code" } };

        var text = person.ToJsonStr();
        Console.WriteLine(text);
        var fromText = text.FromJsonStr<Person>();
        Console.WriteLine("FromJsonStr: {0}, {1}, [{2}]", fromText.Name, fromText.Age, string.Join(", ", fromText.Tags));

        using (var buffer = person.ToJson())
        {
            Console.WriteLine(buffer);
            var fromBuffer = buffer.FromJson<Person>();
            Console.WriteLine("FromJson: {0}, {1}, [{2}]", fromBuffer.Name, fromBuffer.Age, string.Join(", ", fromBuffer.Tags));
        }
    }
}
