# -*- coding: utf-8 -*-
"""Import toolbox of the ZallaNor add-in: writes a GeoJSON layer, already read by the add-in's
GeoJsonLayer into a JSON file (geometry, has_z, fields, features with parts and values), as a
WGS 84 feature class of a file geodatabase. The add-in runs it with ArcGIS Pro's Python as
`python GeoJsonImport.pyt <layer.json> <geodatabase>\\<feature class>`; in ArcGIS Pro it is also a
Python toolbox with that one tool."""
import json
import os
import sys

import arcpy


def shape(geometry, parts, reference, has_z):
    if parts is None:
        return None
    arrays = [arcpy.Array([arcpy.Point(*position) for position in part]) for part in parts]
    if geometry == "POINT":
        return arcpy.PointGeometry(arrays[0][0], reference, has_z)
    if geometry == "MULTIPOINT":
        return arcpy.Multipoint(arcpy.Array([point for array in arrays for point in array]), reference, has_z)
    # Rings come oriented (exteriors clockwise, holes counter-clockwise), as ArcGIS reads them.
    return (arcpy.Polygon if geometry == "POLYGON" else arcpy.Polyline)(arcpy.Array(arrays), reference, has_z)


def write(data_path, feature_class):
    with open(data_path, encoding="utf-8") as data_file:
        layer = json.load(data_file)
    geodatabase, name = os.path.split(feature_class)
    if not arcpy.Exists(geodatabase):
        arcpy.management.CreateFileGDB(os.path.dirname(geodatabase), os.path.basename(geodatabase))
    if arcpy.Exists(feature_class):
        arcpy.management.Delete(feature_class)
    reference = arcpy.SpatialReference(4326)
    arcpy.management.CreateFeatureclass(geodatabase, name, layer["geometry"],
                                        has_z="ENABLED" if layer["has_z"] else "DISABLED", spatial_reference=reference)
    for field in layer["fields"]:
        arcpy.management.AddField(feature_class, field["name"], field["type"], field_alias=field["alias"],
                                  field_length=field["length"] if field["type"] == "TEXT" else None)
    with arcpy.da.InsertCursor(feature_class, ["SHAPE@"] + [field["name"] for field in layer["fields"]]) as cursor:
        for feature in layer["features"]:
            cursor.insertRow([shape(layer["geometry"], feature["parts"], reference, layer["has_z"])] + feature["values"])


class Toolbox(object):
    def __init__(self):
        self.label = "ZallaNor GeoJSON"
        self.alias = "zallanor"
        self.tools = [ImportGeoJsonLayer]


class ImportGeoJsonLayer(object):
    def __init__(self):
        self.label = "Importar capa GeoJSON"

    def getParameterInfo(self):
        return [arcpy.Parameter(displayName="Capa leída (JSON)", name="layer", datatype="DEFile", parameterType="Required", direction="Input"),
                arcpy.Parameter(displayName="Clase de entidad", name="feature_class", datatype="DEFeatureClass", parameterType="Required", direction="Output")]

    def execute(self, parameters, messages):
        write(parameters[0].valueAsText, parameters[1].valueAsText)


if __name__ == "__main__":
    write(sys.argv[1], sys.argv[2])
