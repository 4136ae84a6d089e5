import React from 'react';
import ReactDOM from 'react-dom/client';
import Login from './Login';
import Logout from './Logout';
import ErrorPage from './Error';

const pages = { '/login': Login, '/logout': Logout, '/error': ErrorPage };
const Page = pages[window.location.pathname.replace(/\/+$/, '').toLowerCase()];

ReactDOM.createRoot(document.getElementById('root')).render(
  <React.StrictMode>
    {Page ? <Page /> : <p>Page not found.</p>}
  </React.StrictMode>
);
