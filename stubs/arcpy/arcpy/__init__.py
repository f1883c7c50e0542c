"""Stand-in of ArcGIS Pro's arcpy (the host's Python library is not available here), with only the
members that the add-in's toolboxes and bridge snippets call. The 'CURRENT' project is the one the
SDK stand-in hands to a tool in the JSON file that ARCGIS_CURRENT_PROJECT names. A file geodatabase is a folder and each feature
class a folder in it holding tabla.json: geometry type, Z flag, spatial reference, fields and rows
(shape as lists of [x, y, z] per part, then the values)."""
import json
import os
import shutil
import sys
from types import SimpleNamespace

_TYPES = {"SHORT": int, "LONG": int, "DOUBLE": float, "TEXT": str}


def _table(feature_class):
    return os.path.join(feature_class, "tabla.json")


def Exists(path):
    return os.path.isdir(path)


class SpatialReference(object):
    def __init__(self, factory_code):
        self.factoryCode = factory_code


class Point(object):
    def __init__(self, X=None, Y=None, Z=None):
        self.X, self.Y, self.Z = X, Y, Z


class Array(list):
    pass


class _Geometry(object):
    def __init__(self, parts, spatial_reference, has_z):
        self.parts = [[[point.X, point.Y, point.Z if has_z else None] for point in part] for part in parts]
        self.spatialReference = spatial_reference


class PointGeometry(_Geometry):
    type = "POINT"

    def __init__(self, point, spatial_reference=None, has_z=False):
        super().__init__([[point]], spatial_reference, has_z)


class Multipoint(_Geometry):
    type = "MULTIPOINT"

    def __init__(self, points, spatial_reference=None, has_z=False):
        super().__init__([points], spatial_reference, has_z)


class Polyline(_Geometry):
    type = "POLYLINE"

    def __init__(self, parts, spatial_reference=None, has_z=False):
        super().__init__(parts, spatial_reference, has_z)


class Polygon(_Geometry):
    type = "POLYGON"

    def __init__(self, rings, spatial_reference=None, has_z=False):
        super().__init__(rings, spatial_reference, has_z)


def _create_file_gdb(folder, name):
    os.makedirs(os.path.join(folder, name if name.lower().endswith(".gdb") else name + ".gdb"))


def _delete(path):
    shutil.rmtree(path)


def _create_feature_class(out_path, out_name, geometry_type, has_z="DISABLED", spatial_reference=None):
    if not Exists(out_path):
        raise RuntimeError("ERROR 000732: no existe " + out_path)
    feature_class = os.path.join(out_path, out_name)
    os.makedirs(feature_class)
    with open(_table(feature_class), "w", encoding="utf-8") as table:
        json.dump({"geometry": geometry_type, "has_z": has_z == "ENABLED",
                   "wkid": spatial_reference.factoryCode if spatial_reference else None, "fields": [], "rows": []}, table)


def _add_field(in_table, field_name, field_type, field_length=None, field_alias=None):
    with open(_table(in_table), encoding="utf-8") as table:
        data = json.load(table)
    if field_type not in _TYPES or any(f["name"].lower() == field_name.lower() for f in data["fields"]):
        raise RuntimeError("ERROR 000308: campo no válido " + field_name)
    data["fields"].append({"name": field_name, "type": field_type, "length": field_length, "alias": field_alias})
    with open(_table(in_table), "w", encoding="utf-8") as table:
        json.dump(data, table)


class _InsertCursor(object):
    def __init__(self, in_table, field_names):
        self.path = _table(in_table)
        with open(self.path, encoding="utf-8") as table:
            self.data = json.load(table)
        known = {f["name"].lower(): f for f in self.data["fields"]}
        self.fields = [known.get(name.lower()) for name in field_names[1:]]
        if None in self.fields:
            raise RuntimeError("ERROR 000728: campo no encontrado")

    def insertRow(self, row):
        shape = row[0]
        if shape is not None and shape.type != self.data["geometry"]:
            raise RuntimeError("ERROR 999999: geometría de otro tipo")
        values = [None if value is None else _TYPES[field["type"]](value) for field, value in zip(self.fields, row[1:])]
        self.data["rows"].append([shape.parts if shape else None] + values)

    def __enter__(self):
        return self

    def __exit__(self, *error):
        with open(self.path, "w", encoding="utf-8") as table:
            json.dump(self.data, table)


def AddMessage(message):
    print(message)


def AddError(message):
    print(message, file=sys.stderr)


class _Layer(object):
    def __init__(self, name, path):
        self.name, self.dataSource, self.symbology = name, path, None


class _Map(object):
    def __init__(self, name, layers):
        self.name = name
        self._layers = [_Layer(layer["name"], layer["path"]) for layer in layers]

    def listLayers(self):
        return list(self._layers)


class _ArcGISProject(object):
    def __init__(self, aprx_path):
        if aprx_path != "CURRENT" or "ARCGIS_CURRENT_PROJECT" not in os.environ:
            raise OSError(aprx_path)
        with open(os.environ["ARCGIS_CURRENT_PROJECT"], encoding="utf-8") as project:
            data = json.load(project)
        self.filePath = data["path"]
        self._maps = [_Map(item["name"], item["layers"]) for item in data["maps"]]
        self.activeMap = next((item for item in self._maps if item.name == data["active_map"]), None)

    def listMaps(self):
        return list(self._maps)


def _apply_symbology_from_layer(in_layer, in_symbology_layer):
    if not os.path.isfile(in_symbology_layer):
        raise RuntimeError("ERROR 000732: no existe " + in_symbology_layer)
    in_layer.symbology = in_symbology_layer


management = SimpleNamespace(CreateFileGDB=_create_file_gdb, Delete=_delete,
                             CreateFeatureclass=_create_feature_class, AddField=_add_field,
                             ApplySymbologyFromLayer=_apply_symbology_from_layer)
mp = SimpleNamespace(ArcGISProject=_ArcGISProject)
da = SimpleNamespace(InsertCursor=_InsertCursor)
