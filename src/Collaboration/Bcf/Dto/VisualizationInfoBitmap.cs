namespace Eltador.ViewModels.Collaboration.Bcf.Dto;

[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
public class VisualizationInfoBitmap {
    
    private BitmapFormat bitmapField;
    
    private string referenceField;
    
    private Point locationField;
    
    private Direction normalField;
    
    private Direction upField;
    
    private double heightField;
    
    public BitmapFormat Bitmap {
        get {
            return this.bitmapField;
        }
        set {
            this.bitmapField = value;
        }
    }
    
    public string Reference {
        get {
            return this.referenceField;
        }
        set {
            this.referenceField = value;
        }
    }
    
    public Point Location {
        get {
            return this.locationField;
        }
        set {
            this.locationField = value;
        }
    }
    
    public Direction Normal {
        get {
            return this.normalField;
        }
        set {
            this.normalField = value;
        }
    }
    
    public Direction Up {
        get {
            return this.upField;
        }
        set {
            this.upField = value;
        }
    }
    
    public double Height {
        get {
            return this.heightField;
        }
        set {
            this.heightField = value;
        }
    }
}
