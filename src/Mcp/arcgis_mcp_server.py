"""MCP connector bundled with the ZallaNor add-in.

Claude starts it with the settings the add-in writes into claude_desktop_config.json. It speaks
MCP (JSON-RPC 2.0, one message per line on stdin/stdout) and forwards each tool call to the
add-in's loopback bridge as one JSON line {"token", "command", "params"}, returning the bridge's
one-line reply. The token is read from ARCGIS_MCP_TOKEN_FILE on every call, so a renewed token is
picked up without a restart. The "full" profile lists one tool per bridge command; the compact one
lists a single tool that takes the command by name, and both reach every command.
"""
import json
import os
import socket
import sys

HOST = os.environ.get("ARCGIS_MCP_HOST", "127.0.0.1")
PORT = int(os.environ.get("ARCGIS_MCP_PORT", "27172"))
TOKEN_FILE = os.environ.get("ARCGIS_MCP_TOKEN_FILE", "")
PROFILE = os.environ.get("ARCGIS_MCP_PROFILE", "compact")
TIMEOUT = float(os.environ.get("ARCGIS_MCP_TIMEOUT", "180"))
LONG_TIMEOUT = float(os.environ.get("ARCGIS_MCP_LONG_TIMEOUT", "900"))
LONG_COMMANDS = {"zallanor_import", "zallanor_download", "execute_code", "apply_symbology"}

COMMANDS = {
    "ping": "Comprueba que ArcGIS Pro y el complemento responden.",
    "zallanor_status": "Estado de la cuenta ZallaNor y de la conexión.",
    "zallanor_list_cloud": "Lista proyectos, respaldos y transferencias de la nube.",
    "zallanor_preview": "Vista previa de las capas de un proyecto (project_id), archivo (path) o archivo de la nube (id, source).",
    "zallanor_preview_details": "Detalle de una vista previa (preview_id) con las rutas de sus capas.",
    "zallanor_import": "Carga en el mapa las capas elegidas (layers, preview_id, on_duplicate skip|copy).",
    "zallanor_download": "Descarga un archivo de la nube (id, source) y devuelve su ruta.",
    "layout_templates": "Plantillas de diseño de la organización (action list|get|save).",
    "select_layout_elements": "Selecciona elementos (elements) de un diseño (layout).",
    "add_vector_layer": "Añade una capa vectorial (path, name).",
    "add_raster_layer": "Añade una capa ráster (path, name).",
    "apply_symbology": "Aplica la simbología de un .lyrx (lyrx_path) a una capa (layer).",
    "execute_code": "Ejecuta código Python de ArcGIS Pro (code, result_file).",
}


def call_bridge(command, params):
    with open(TOKEN_FILE, encoding="utf-8") as handle:
        token = handle.read().strip()
    request = json.dumps({"token": token, "command": command, "params": params or {}}) + "\n"
    timeout = LONG_TIMEOUT if command in LONG_COMMANDS else TIMEOUT
    with socket.create_connection((HOST, PORT), timeout=timeout) as connection:
        connection.sendall(request.encode("utf-8"))
        reply = b""
        while not reply.endswith(b"\n"):
            chunk = connection.recv(65536)
            if not chunk:
                break
            reply += chunk
    return reply.decode("utf-8").strip()


def tools():
    if PROFILE == "full":
        return [{"name": name, "description": text, "inputSchema": {"type": "object"}} for name, text in COMMANDS.items()]
    return [{
        "name": "arcgis",
        "description": "Ejecuta una orden de ArcGIS Pro: " + "; ".join(f"{n}: {t}" for n, t in COMMANDS.items()),
        "inputSchema": {"type": "object", "properties": {"command": {"type": "string", "enum": list(COMMANDS)},
                                                         "params": {"type": "object"}}, "required": ["command"]},
    }]


def handle(message):
    method, params = message.get("method"), message.get("params") or {}
    if method == "initialize":
        return {"protocolVersion": params.get("protocolVersion", "2024-11-05"), "capabilities": {"tools": {}},
                "serverInfo": {"name": "arcgis_pro_v2", "version": "1.0.0"}}
    if method == "ping":
        return {}
    if method == "tools/list":
        return {"tools": tools()}
    if method == "tools/call":
        arguments = params.get("arguments") or {}
        name = params.get("name")
        command, call_params = (arguments.get("command"), arguments.get("params")) if name == "arcgis" else (name, arguments)
        if command not in COMMANDS:
            return {"content": [{"type": "text", "text": "Orden desconocida: " + str(command)}], "isError": True}
        try:
            text = call_bridge(command, call_params)
        except OSError as error:
            return {"content": [{"type": "text", "text": "ArcGIS Pro no responde: " + str(error)}], "isError": True}
        failed = not text or json.loads(text).get("status") == "error"
        return {"content": [{"type": "text", "text": text}], "isError": failed}
    raise KeyError(method)


def main():
    for line in sys.stdin:
        if not line.strip():
            continue
        message = json.loads(line)
        if "id" not in message:
            continue
        try:
            reply = {"jsonrpc": "2.0", "id": message["id"], "result": handle(message)}
        except KeyError as error:
            reply = {"jsonrpc": "2.0", "id": message["id"], "error": {"code": -32601, "message": "Método no disponible: " + str(error)}}
        sys.stdout.write(json.dumps(reply, ensure_ascii=False) + "\n")
        sys.stdout.flush()


if __name__ == "__main__":
    main()
