/*
 * Two property attributes; the button one stores a function name string.
 */
using UnityEngine;

public class ReorderableListAttribute : PropertyAttribute {

}

public class ButtonAttribute : PropertyAttribute {
    public string funcName;
    public ButtonAttribute(string funcName) {
        this.funcName = funcName;
    }
}
