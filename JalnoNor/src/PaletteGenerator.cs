// One palette generator: its name, category, description, slider parameters and the function that makes colours.

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A named palette recipe. Its parameters are sliders (min, max, step, default); generate takes their
/// current values by id and a seeded random source and returns the colours.
/// </summary>
public class PaletteGenerator
{
    public class Parameter
    {
        public string id;
        public string label;
        public float min;
        public float max;
        public float step;
        public float defaultValue;
    }

    public string id;
    public string name;
    public string category;
    public string description;
    public List<Parameter> parameters = new List<Parameter>();
    public Func<Dictionary<string, float>, CraterRng, List<Color>> generate;

    public PaletteGenerator(string id, string name, string category, string description)
    {
        this.id = id;
        this.name = name;
        this.category = category;
        this.description = description;
    }

    /// <summary>Adds a slider parameter and returns this generator, so parameters can be chained.</summary>
    public PaletteGenerator Param(string paramId, string label, float min, float max, float step, float defaultValue)
    {
        parameters.Add(new Parameter { id = paramId, label = label, min = min, max = max, step = step, defaultValue = defaultValue });
        return this;
    }
}
