/*
 * Lists LiveServerContent's public property names and type names via reflection.
 */
using System;
using Google.GenAI.Types;

class Program {
    static void Main() {
        foreach (var p in typeof(LiveServerContent).GetProperties()) {
            // Type.Name omits the namespace, so nullable properties print "Nullable`1".
            Console.WriteLine(p.Name + " - " + p.PropertyType.Name);
        }
    }
}
